/*
 * Client for OCI registries. It streams package names, lists versions, resolves a version's digest
 * and file extension, and downloads the package into a directory.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Diagnostics;
using Octopus.Versioning;

namespace Octopus.Core.Packages.Oci;

public interface IOciRegistryClient
{
    IAsyncEnumerable<string> ListPackages(Uri url, ICredentials? credentials, CancellationToken cancellationToken);
    Task<IList<string>> ListVersions(Uri url, string packageId, ICredentials? credentials, CancellationToken cancellationToken);
    Task<(string? Digest, string Extension)> GetPackageDetails(Uri url, string packageId, IVersion version, ICredentials? credentials, CancellationToken cancellationToken);
    /// <summary>
    /// The extension and digest match what GetPackageDetails returns. That call's digest is
    /// nullable, but this parameter is not, so a null digest must be handled first.
    /// </summary>
    Task<string> DownloadPackage(Uri url, string packageId, IVersion version, string extension, string digest, string directory, ICredentials? credentials, ILog log, CancellationToken cancellationToken);
}
