/*
 * Downloads the content at a URI as a string.
 */
using System;

namespace CalvaDor.Orchestration.Proxies
{
    public interface IWebClient
    {
        string DownloadString(Uri uri);
    }
}
