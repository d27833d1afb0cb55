using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using NuGet.Common;
using NuGet.Protocol;
using NuGet.Protocol.Core.Types;
using Octopus.Diagnostics;

namespace Octopus.Core.Packages.NuGet
{
    /// <summary>
    /// Downloads from a V3 feed: from the package base address (flat container) when the service
    /// index lists one, otherwise from the package content URL its registration entry gives.
    /// </summary>
    internal class NuGetV3DownloadResource : NuGetDownloadResource
    {
        private readonly HttpSource client;
        private readonly string? packageBaseAddress;
        private readonly RegistrationResourceV3? registrationResource;

        public NuGetV3DownloadResource(HttpSource client, string packageBaseAddress)
        {
            this.client = client;
            this.packageBaseAddress = packageBaseAddress.TrimEnd('/');
        }

        public NuGetV3DownloadResource(HttpSource client, RegistrationResourceV3 registrationResource)
        {
            this.client = client;
            this.registrationResource = registrationResource;
        }

        public override async Task<NuGetDownloadResourceResult> DownloadPackage(global::NuGet.Packaging.Core.PackageIdentity package, Func<Stream, Task> process, ILog log, CancellationToken cancellationToken)
        {
            var uri = await GetDownloadUri(package, cancellationToken);
            if (uri == null)
            {
                // As for V2, a package the feed does not list is reported as NotFound.
                return new NuGetDownloadResourceResult(DownloadResourceResultStatus.NotFound);
            }

            return await Download(client, package, uri, process, cancellationToken, log);
        }

        async Task<Uri?> GetDownloadUri(global::NuGet.Packaging.Core.PackageIdentity package, CancellationToken cancellationToken)
        {
            if (packageBaseAddress != null)
            {
                // Flat container layout: {base}/{id}/{version}/{id}.{version}.nupkg, all lower case.
                var id = package.Id.ToLowerInvariant();
                var version = package.Version.ToNormalizedString().ToLowerInvariant();
                return new Uri($"{packageBaseAddress}/{id}/{version}/{id}.{version}.nupkg");
            }

            var entry = await registrationResource!.GetPackageMetadata(package, new SourceCacheContext(), NullLogger.Instance, cancellationToken);
            var packageContent = entry?["packageContent"]?.ToString();
            return string.IsNullOrEmpty(packageContent) ? null : new Uri(packageContent);
        }
    }
}
