/*
 * Pushes synchronized tables to an HTTP endpoint instead of a database, as an IDataSyncService.
 * SyncUpdateData collapses the tables by name and hands them to SendData. SendData takes the
 * endpoint URL and secret key from the destination connection string, signs an ApiCdpBody with
 * that key and posts it. OnUpdateSuccess is raised with maxTm only after the post succeeds.
 * SyncDeleteData sends nothing and only reports maxQueueId as done.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Data;
using Evvonex.WindowsService.Utils;
using Evvonex.Base.DataProvider;
using System.Configuration;
using Evvonex.Base.Utils;
using Evvonex.Base;
using MongoDB.Bson;
using MongoDB.Driver;
using Evvonex.Base.Cryptor;

namespace Evvonex.WindowsService.DataSync
{
    public class ApiSyncService : IDataSyncService
    {
        public event SyncSuccessEventHandler OnDeleteSuccess;

        public event SyncSuccessEventHandler OnUpdateSuccess;

        public void SyncDeleteData(DbconnModel conn, List<DataSyncQueue> queue, long maxQueueId)
        {
            if (null != OnDeleteSuccess) OnDeleteSuccess(maxQueueId);
        }

        public void SyncUpdateData(DbconnModel conn, List<DataTable> tables, object maxTm, string pkeys = null)
        {
            var dTables = new Dictionary<string, DataTable>();

            foreach (var item in tables)
            {
                // Keeps the first table for each name; a later table with the same TableName is
                // dropped rather than overwriting it.
                if (!dTables.ContainsKey(item.TableName)) dTables.Add(item.TableName, item);
            }
            SendData(conn.ConnStr, dTables);
            
            // Reached only when SendData did not throw, so the caller's watermark advances only
            // after a successful push.
            if (null != OnUpdateSuccess) OnUpdateSuccess(maxTm);
        }

        private void SendData(string url, Dictionary<string, DataTable> tables)
        {
            // The connection string carries "A;B", where A is the endpoint URL and B the secret
            // key used for signing.
            var urls = url.Split(';');
            url = urls[0];
            var secretkey = urls[1];
            var token = ConfigurationManager.AppSettings["token"];
            var apiBody = new ApiCdpBody()
            {
                Token = token,
                Data = tables
            };
            var urlBuilder = new BfUriBuilder(url);
            urlBuilder.AddQueryParamter("verifycode", apiBody.ComputVerifyCode(secretkey));
            var errMsg = string.Empty;
            // A non-empty errMsg signals a transport failure; otherwise the response is parsed and
            // any RetCode other than "0" becomes a BfException carrying the code and message.
            var resQueryString = BfWebUtil.SendHttpPostRequest(out errMsg, urlBuilder.ToString(), apiBody.ToQueryString());
            if (!string.IsNullOrEmpty(errMsg)) throw new BfException(errMsg);
            var res = BfJsonUtils.Deserialize<BfPlatformResult>(resQueryString);
            if (res.RetCode != "0")
                throw new BfException(string.Format("推送结果[失败],错误码[{0}],原因[{1}]", res.RetCode, res.RetMsg));
        }
    }
}
