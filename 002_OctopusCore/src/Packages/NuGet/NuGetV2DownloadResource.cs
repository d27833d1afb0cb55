/*
 * Downloads a package from a V2 feed in two steps. The feed parser first looks up the package's
 * entry. If an entry is found, its DownloadUrl is passed to the inherited Download together with
 * the caller's stream callback.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Shared.Util;
using NuGet.Common;
using NuGet.Packaging.Core;
using NuGet.Protocol;
using NuGet.Protocol.Core.Types;

namespace Octopus.Core.Packages.NuGet
{
    internal class NuGetV2DownloadResource : NuGetDownloadResource
    {
        private readonly V2FeedParser feedParser;
        private readonly HttpSource client;

        public NuGetV2DownloadResource(V2FeedParser feedParser, HttpSource client)
        {
            this.feedParser = feedParser;
            this.client = client;
        }

        public override async Task<NuGetDownloadResourceResult> DownloadPackage(global::NuGet.Packaging.Core.PackageIdentity package, Func<Stream, Task> process, Octopus.Diagnostics.ILog log, CancellationToken cancellationToken)
        {
            // Each lookup gets a fresh cache context, and NuGet's log output is discarded.
            var packageInfo = await feedParser.GetPackage(package, new SourceCacheContext(), NullLogger.Instance, cancellationToken);
            if (packageInfo != null)
            {
                // The download URL comes from the feed entry, not from a pattern built out of the
                // package id and version.
                return await Download(client, package, new Uri(packageInfo.DownloadUrl), process, cancellationToken, log);
            }

            // A package the feed does not list is reported as NotFound, not as an error.
            return new NuGetDownloadResourceResult(DownloadResourceResultStatus.NotFound);
        }
    }
}
