/*
 * Builds commands that stage packages on a target. It can download a package from a feed, apply a
 * delta file to the nearest local package to produce a newly named file, or search for an existing
 * package by id, version and hash.
 */
using System.Collections.Generic;
using Octopus.Core.Packages;
using Octopus.Tentacle.Contracts;
using Octopus.Versioning;

namespace CalvaDor.Orchestration.Targets.Common
{
    public interface IPackageStagingCommandFactory
    {
        /// <summary>
        /// By default the download bypasses the package cache unless a caller passes another
        /// policy.
        /// </summary>
        StartScriptCommand DownloadPackage(string packageId, IVersion version, IFeed feed, IEnumerable<ITargetPreconditionCheck> preconditionChecks, PackageCachePolicy packageCachePolicy = PackageCachePolicy.BypassCache);

        StartScriptCommand ApplyDelta(StoredPackage nearestLocalPackage, System.IO.Stream packageDeltaFile,
            string fullPathOnRemoteMachine, string deltaFileName, string newFileName,
            IEnumerable<ITargetPreconditionCheck> preconditionChecks);

        StartScriptCommand FindPackage(string packageId, IVersion version,
            string packageHash, PackageSearchOptions packageSearchOptions, IEnumerable<ITargetPreconditionCheck> preconditionChecks);
    }
}
