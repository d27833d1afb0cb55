/*
 * Builds the commands that get a package onto a target. It can download the package from a feed,
 * rebuild it from a nearby stored package plus a delta file, or look for it by id, version and
 * hash.
 */
using Octopus.Core.Packages;
using System.Collections.Generic;
using System.IO;
using Octopus.Tentacle.Contracts;

namespace Octopus.Worker.Common
{
    public interface IPackageStagingCommandFactory
    {
        /// <summary>
        /// The cache policy defaults to ForceDownload when not given.
        /// </summary>
        StartScriptCommand DownloadPackage(
            string packageId,
            string packageVersion,
            IFeed feed,
            IEnumerable<ITargetPreconditionCheck> preconditionChecks,
            PackageCachePolicy packageCachePolicy = PackageCachePolicy.ForceDownload);

        StartScriptCommand ApplyDelta(StoredPackage nearestLocalPackage,
            Stream packageDeltaFile,
            string fullPathOnRemoteMachine,
            string deltaFileName,
            string newFileName,
            IEnumerable<ITargetPreconditionCheck> preconditionChecks);
        
        StartScriptCommand FindPackage(string packageId, string packageVersion, string packageHash, IEnumerable<ITargetPreconditionCheck> preconditionChecks);
    }
}
