/*
 * WebClient that sets a five-minute timeout on each request and exposes string downloads through
 * IWebClient.
 */
using System;
using System.Net;

namespace CalvaDor.Orchestration.Proxies
{
    public class WebClientWithTimeout : WebClient, IWebClient
    {
        protected override WebRequest GetWebRequest(Uri address)
        {
            var request = base.GetWebRequest(address);
            // 300000 ms is five minutes.
            if (request != null) request.Timeout = 300000;
            return request;
        }

        /// <summary>
        /// Explicit interface implementation that forwards to WebClient.DownloadString.
        /// </summary>
        string IWebClient.DownloadString(Uri uri)
        {
            return DownloadString(uri);
        }
    }
}
