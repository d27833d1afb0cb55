/*
 * Creates a NuGet repository for a feed source after recording credentials for it on the shared
 * FeedCredentialsProvider instance.
 */
using System;
using System.Net;
using NuGet;

namespace Octopus.Core.Packaging
{
    public static class NuGetExtensions
    {
        public static IPackageRepository CreateRepository(this IPackageRepositoryFactory packageRepositoryFactory, string packageSource, ICredentials credentials)
        {
            Uri uri;
            // Credentials are recorded only when the source parses as a URI; otherwise the
            // repository is still created, but with no credentials.
            if (Uri.TryCreate(packageSource, UriKind.RelativeOrAbsolute, out uri))
            {
                FeedCredentialsProvider.Instance.SetCredentials(uri, credentials);
            }

            return packageRepositoryFactory.CreateRepository(packageSource);
        }
    }
}
