/*
 * Posts a JSON body through one shared HttpClient and blocks until the response text is read.
 * Failures are reported through the out parameter instead of being thrown.
 */
using System;
using System.Net.Http;
using System.Text;

namespace Evvonex.Base.Utils
{
    public static class BfWebUtil
    {
        private static readonly HttpClient sClient = new HttpClient();

        /// <summary>
        /// POST JSON内容,返回响应文本;失败时errMsg为原因
        /// </summary>
        public static string SendHttpPostRequest(out string errMsg, string url, string body)
        {
            errMsg = null;
            try
            {
                using (var res = sClient.PostAsync(url, new StringContent(body, Encoding.UTF8, "application/json")).Result)
                {
                    string text = res.Content.ReadAsStringAsync().Result;
                    // On a non-success status the body is still returned with errMsg set; only an
                    // exception yields null.
                    if (!res.IsSuccessStatusCode)
                        errMsg = string.Format("HTTP {0}: {1}", (int)res.StatusCode, text);
                    return (text);
                }
            }
            catch (Exception ex)
            {
                errMsg = ex.GetBaseException().Message;
                return (null);
            }
        }
    }
}
