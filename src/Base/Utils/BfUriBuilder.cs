/*
 * Builds a URL by appending escaped query pairs, returning itself so calls chain.
 */
using System;
using System.Text;

namespace Evvonex.Base.Utils
{
    /// <summary>
    /// 地址构造,追加URL编码的查询参数
    /// </summary>
    public class BfUriBuilder
    {
        private readonly StringBuilder url;

        public BfUriBuilder(string url)
        {
            this.url = new StringBuilder(url);
        }

        public BfUriBuilder AddQueryParamter(string name, string value)
        {
            url.Append(url.ToString().Contains('?') ? '&' : '?');
            url.Append(Uri.EscapeDataString(name)).Append('=').Append(Uri.EscapeDataString(value ?? string.Empty));
            return (this);
        }

        public override string ToString()
        {
            return (url.ToString());
        }
    }
}
