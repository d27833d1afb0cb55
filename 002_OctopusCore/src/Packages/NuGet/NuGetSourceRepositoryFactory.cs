/*
 * Builds NuGet SourceRepository objects for configured feeds, and all of them share one static
 * provider list. The static constructor fills that list once: the Orca HTTP handler provider, then
 * NuGet's core V3 providers, then the custom download provider. Lazy wrappers defer creating each
 * provider until a repository first needs it.
 */
using System;
using System.Collections.Generic;
using Octopus.Core.Model.NuGet;
using NuGet.Configuration;
using NuGet.Protocol.Core.Types;

namespace Octopus.Core.Packages.NuGet
{
    internal class NuGetSourceRepositoryFactory
    {
        // The Orca provider must be placed first since it uses TryAddAfter when injected.
        // https://learn.microsoft.com/en-us/nuget/api/NuGet.Protocol.Core.Types.Repository.Provider.html
        private static readonly List<Lazy<INuGetResourceProvider>> NuGetResourceProviders = new();

        static NuGetSourceRepositoryFactory()
        {
            NuGetResourceProviders.Add(new Lazy<INuGetResourceProvider>(() => new OrcaNuGetHttpHandlerResourceProvider()));
            NuGetResourceProviders.AddRange(Repository.Provider.GetCoreV3());
            NuGetResourceProviders.Add(new Lazy<INuGetResourceProvider>(() => new NuGetDownloadResourceProvider()));
        }

        public static SourceRepository CreateSourceRepository(NuGetFeed feed)
        {
            // A feed without a URI cannot form a package source, so it fails here.
            var source = new PackageSource(feed.FeedUri ?? throw new InvalidOperationException("FeedUri must not be null"), feed.Name);

            // Only a NetworkCredential is applied, with its password marked as clear text and no
            // authentication types restricted.
            if (feed.GetCredentials() is System.Net.NetworkCredential credentials)
                source.Credentials = new PackageSourceCredential(source.Name, credentials.UserName, credentials.Password, true, null);

            return new SourceRepository(source, NuGetResourceProviders);
        }    
    }
}
