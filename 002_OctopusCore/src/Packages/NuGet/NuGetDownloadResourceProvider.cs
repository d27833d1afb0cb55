/*
 * Creates the NuGetDownloadResource for a package source, registered at the first position so it
 * is asked before other download providers. TryCreate tries the V3 protocol first, then V2, and
 * returns false with null when neither applies so the repository can fall back to other providers.
 * For V3 it uses the service index's package base address when listed, otherwise the registration
 * resource. For V2 it builds a V2FeedParser from the OData service document's base address.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Shared.Util;
using NuGet.Common;
using NuGet.Protocol;
using NuGet.Protocol.Core.Types;

namespace Octopus.Core.Packages.NuGet
{
    class NuGetDownloadResourceProvider: ResourceProvider
    {
        /// <summary>
        /// Used only to check whether the source is a V2 feed; the resource it creates is
        /// discarded.
        /// </summary>
        private readonly ResourceProvider nugetV2Provider = new DownloadResourceV2FeedProvider();

        public NuGetDownloadResourceProvider()
            : base(typeof(NuGetDownloadResource), "OctopusDownloadResourceProvider", NuGetResourceProviderPositions.First)
        {
        }

        public override async Task<Tuple<bool, INuGetResource>> TryCreate(SourceRepository source, CancellationToken token)
        {
            // A V3 resource, if one can be built, wins even when the source would also pass the V2
            // check.
            var nuGetV3DownloadResource = await GetV3DownloadResource(source, token).Log();
            if (nuGetV3DownloadResource != null) return new Tuple<bool, INuGetResource>(true, nuGetV3DownloadResource);

            if ((await nugetV2Provider.TryCreate(source, token).Log()).Item1)
            {
                var serviceDocument = await source.GetResourceAsync<ODataServiceDocumentResourceV2>(token).Log();
                var httpSource = HttpSource.Create(source);

                // The service document's base address is the root the parser queries, and the
                // configured source string is passed along with it.
                var parser = new V2FeedParser(httpSource, serviceDocument.BaseAddress, source.PackageSource.Source);
                return new Tuple<bool, INuGetResource>(true, new NuGetV2DownloadResource(parser, httpSource));
            }

            return new Tuple<bool, INuGetResource>(false, null);
        }

        private async Task<INuGetResource> GetV3DownloadResource(SourceRepository source, CancellationToken token)
        {
            var serviceIndex = await source.GetResourceAsync<ServiceIndexResourceV3>(token).Log();
            // Without a service index the source is not V3; returning null lets TryCreate move on
            // to the V2 check.
            if (serviceIndex == null) return null;
            
            var httpSourceResource = await source.GetResourceAsync<HttpSourceResource>(token).Log();
            var client = httpSourceResource.HttpSource;
                
            // The package base address is preferred because it gives a direct download root; the
            // registration resource is the fallback.
            var packageBaseAddressResource = serviceIndex.GetServiceEntryUri(ServiceTypes.PackageBaseAddress);
            if (packageBaseAddressResource != null) return new NuGetV3DownloadResource(client, packageBaseAddressResource.AbsoluteUri);
                
            var registrationResource = await source.GetResourceAsync<RegistrationResourceV3>(token).Log();
            return new NuGetV3DownloadResource(client, registrationResource);
        }
    }
}
