/*
 * WebClient that gives each request it creates a five-minute timeout instead of the WebRequest
 * default.
 */
using System;
using System.Net;

namespace CalvaDor.Proxies
{
    public class WebClientWithTimeout : WebClient, IWebClient
    {
        protected override WebRequest GetWebRequest(Uri address)
        {
            var result = base.GetWebRequest(address);

            if (result != null)
                result.Timeout = 300000; // Five minutes

            return result;
        }
    }
}
