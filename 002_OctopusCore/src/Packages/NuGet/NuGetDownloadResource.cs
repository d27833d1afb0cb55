using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using NuGet.Common;
using NuGet.Packaging.Core;
using NuGet.Protocol;
using NuGet.Protocol.Core.Types;
using Octopus.Diagnostics;

namespace Octopus.Core.Packages.NuGet
{
    /// <summary>
    /// Base for feed-specific download resources; Download supplies the shared retry loop.
    /// </summary>
    abstract class NuGetDownloadResource : INuGetResource
    {
        /// <param name="process">The process function is responsible for draining the stream.
        /// Please note that the stream will be disposed if <see cref="DownloadResourceResult"/> has Available status.
        /// Also, dispose of the stream inside of this delegate will result in incorrect behaviour. Doing so will cause before mentioned
        /// automatic dispose to throw and will hide the original underlying exception.
        /// See: https://github.com/NuGet/NuGet.Client/blob/5c015306727966ff8c968fd9fa81cf3181bdc5de/src/NuGet.Core/NuGet.Protocol/Resources/HttpFileSystemBasedFindPackageByIdResource.cs#L534-L539
        /// </param>
        public abstract Task<Octopus.Core.Packages.NuGet.NuGetDownloadResourceResult> DownloadPackage(global::NuGet.Packaging.Core.PackageIdentity package, Func<Stream, Task> process, ILog log, System.Threading.CancellationToken cancellationToken);

        protected static async Task<Octopus.Core.Packages.NuGet.NuGetDownloadResourceResult> Download(HttpSource client, global::NuGet.Packaging.Core.PackageIdentity identity, Uri uri, Func<Stream, Task> process, System.Threading.CancellationToken token, ILog log)
        {
            // This is essentially just what the following methods do but having extended some things and reshuffled other things around a bit
            // NuGet.Protocol.DataServicesHttpFileSystemBasedFindPackageByIdResource.CopyNupkgToStreamAsync
            // NuGet.Protocol.HttpFileSystemBasedFindPackageByIdResource.CopyNupkgToStreamAsync

            // This attempt to deal with this problem:
            // This only seems to affect GitHub packages. Which isn't surprising because GitHub is doing the ssl (like most PaaS providers)
            // Metadata downloads fine, but when switching to actually download the package its as if we have burned all our tcp connections
            // My theory is that GitHub are doing something to tcp connections but for .nupkg - like advertising a really long tumeout. Which means windows sees
            // the port as "still in use" (which it is)
            var retry = 0;
            // At most three attempts; only socket-level IOExceptions on attempts 0 and 1 loop
            // again, so the third attempt's failure is wrapped and thrown.
            while (retry < 3)
            {
                try
                {
                    var request = new HttpSourceRequest(uri, NullLogger.Instance)
                    {
                        IgnoreNotFounds = true,
                        // Depending on the on-going quality of your download connection, falling just slightly short on this
                        // timeout could bring the download process to a screaming halt since processing the last mile on a slow connection
                        // takes a long time.  If you do hit timeout issues, double this value over what you think it should be,
                        // and if the problem still occurs, then it's on the repository side.
                        DownloadTimeout = TimeSpan.FromHours(1)
                    };
                    var result = await client.ProcessStreamAsync(request, packageStream =>
                    {
                        // A null stream means the server sent no content and is reported as
                        // NotFound rather than an error.
                        return Task.Run(async () =>
                        {
                            // only raise this as an error if the remote server sends no content
                            if (packageStream == null)
                            {
                                return new Octopus.Core.Packages.NuGet.NuGetDownloadResourceResult(DownloadResourceResultStatus.NotFound);
                            }

                            await process(packageStream);
                            return new Octopus.Core.Packages.NuGet.NuGetDownloadResourceResult(DownloadResourceResultStatus.Available);
                        }, token);
                    }, NullLogger.Instance, token);

                    return result;
                }
                catch (OperationCanceledException)
                {
                    return new Octopus.Core.Packages.NuGet.NuGetDownloadResourceResult(DownloadResourceResultStatus.Cancelled);
                }
                catch (IOException exIO) when (exIO.InnerException is System.Net.Sockets.SocketException && retry < 2)
                {
                    var errorMessage = $"Error downloading {identity} from {uri}" + Environment.NewLine + ExceptionUtilities.DisplayMessage(exIO);
                    log.Verbose(errorMessage);
                    // This is nuget's suggested retry
                }
                catch (Exception ex)
                {
                    throw new Exception(
                        $"Error downloading {identity} from {uri}",
                        ex);
                }
                retry++;
            }

            // Not reached: every iteration either returns or throws by the third attempt.
            throw new InvalidOperationException("Reached an unexpected point in the code");
        }
    }
}
