/*
 * Queries a generic artifact repository feed: it lists packages and versions, finds where a
 * package can be downloaded, reads artifact details and downloads the package over HTTP. The
 * caller passes delegates that turn each ArtifactoryArtifact into a regex Match or a version
 * string, so the naming rules stay outside the client.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;

namespace Octopus.Core.Packages.ArtifactoryGeneric
{
    interface IArtifactoryGenericFeedClient
    {
        Task<IEnumerable<PackageDescription>> ListPackages(Uri feedUri, string searchTerm, string repository, Func<ArtifactoryArtifact, Match> packageMatchExtractor,
                                                           ICredentials credentials, CancellationToken cancellationToken);
        Task<IEnumerable<string>> ListVersions(Uri feedUri, string repository, string packageId, Func<ArtifactoryArtifact, string> versionSelector, ICredentials credentials, CancellationToken cancellationToken);
        /// <summary>
        /// The return type is a nullable tuple, so a result with no value is allowed. Callers must
        /// check for null before they read DownloadUri or PackageExtension.
        /// </summary>
        Task<(Uri DownloadUri, string PackageExtension)?> GetDownloadPackagePath(Uri feedUri, string repository, string packageId, Func<ArtifactoryArtifact, Match> packageMatcher, ICredentials? credentials, CancellationToken cancellationToken);
        Task<ArtifactoryArtifact> GetPackageDetails(Uri feedUri, string repository, string packageId, Func<ArtifactoryArtifact, Match> packageMatcher, ICredentials credentials, CancellationToken cancellationToken);
        Task<HttpResponseMessage> DownloadPackage(Uri downloadUri, ICredentials credentials, CancellationToken cancellationToken);
    }
}
