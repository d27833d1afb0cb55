/*
 * Asynchronous string transfer contract: download text from a URI or upload text to an address,
 * both cancellable.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Util.WebClient
{
    public interface IWebClient
    {
        Task<string> DownloadString(Uri uri, CancellationToken cancellationToken);
        Task<string> UploadString(Uri address, string data, CancellationToken cancellationToken);
    }
}
