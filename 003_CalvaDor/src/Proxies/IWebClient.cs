/*
 * Declares one operation: download a URI's content as a string.
 */
namespace CalvaDor.Proxies
{
    using System;

    public interface IWebClient
    {
        string DownloadString(Uri uri);
    }
}
