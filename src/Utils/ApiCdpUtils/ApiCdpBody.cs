/*
 * Builds the request body posted by ApiSyncService and its signature. ToQueryString serializes
 * every public instance property into a JSON object keyed by lowercase property name.
 * ComputVerifyCode hashes that same JSON wrapped in the secret key, so the receiver can recompute
 * the signature from the body it gets.
 */
using Evvonex.Base.Utils;
using System.Collections.Generic;
using System.Reflection;

namespace Evvonex.WindowsService.DataSync
{
    /// <summary>
    /// 接口体对象
    /// </summary>
    public class ApiCdpBody
    {
        /// <summary>
        /// Reflected once per type, so any added public property joins both the body and the
        /// signature.
        /// </summary>
        private static readonly PropertyInfo[] s_Verify_Propertys = typeof(ApiCdpBody).GetProperties(BindingFlags.Public | BindingFlags.Instance);

        /// <summary>
        /// 初始化
        /// </summary>
        public ApiCdpBody()
        {
            this.Token = string.Empty;
            this.Data = string.Empty;
            // The timestamp is fixed at construction, so the signature matches the posted body
            // only when both come from the same instance.
            this.TimeStamp = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            this.Format = "json";
            this.Version = "1.0";
        }
        /// <summary>
        /// 数据源提供ETL系统的授权码
        /// </summary>
        public string Token { get; set; }
        /// <summary>
        /// 时间
        /// </summary>
        public string TimeStamp { get; set; }
        /// <summary>
        /// 指定响应格式。默认格式为json
        /// </summary>
        public string Format { get; set; }
        /// <summary>
        /// api版本号
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// 业务数据
        /// </summary>
        public object Data { get; set; }

        /// <summary>
        /// 生成请求字符串
        /// </summary>
        /// <returns></returns>
        public string ToQueryString()
        {
            var dicReq = new Dictionary<string, object>();
            foreach (var item in s_Verify_Propertys)
            {
                dicReq.Add(item.Name.ToLower(), item.GetValue(this));
            }
            return BfJsonUtils.Serializer(dicReq);
        }

        /// <summary>
        /// MD5 of key, JSON and key concatenated: key "k" with body "{...}" hashes "k{...}k".
        /// </summary>
        public string ComputVerifyCode(string secrtKey) => BfMd5Utils.ComputMD5(secrtKey + ToQueryString() + secrtKey);
    }
}
