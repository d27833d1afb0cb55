/*
 * Combines the deployment and staging command factories and adds commands for Tentacle only. These
 * are a version check, upgrade commands keyed by an install id, a check on whether Calamari is up
 * to date, certificate import, and Calamari extraction together with a support package.
 */
using System.Collections.Generic;
using System.IO;
using Octopus.Core.Model.Variables;
using CalvaDor.Orchestration.Targets.Common;
using Octopus.Tentacle.Contracts;

namespace CalvaDor.Orchestration.Targets.Tentacles
{
    public interface ITentacleCommandFactory : IPackageDeploymentCommandFactory, IPackageStagingCommandFactory
    {
        StartScriptCommand VersionCheck(IEnumerable<ITargetPreconditionCheck> preconditionChecks);

        /// <summary>
        /// Only the begin command takes the Tentacle package stream, the manifest and the
        /// precondition checks. The exit-code, log-collection and clean commands take only the
        /// install id.
        /// </summary>
        StartScriptCommand TentacleUpgradeBegin(string installId, Stream tentaclePackageFile,
            TargetManifest manifest, IEnumerable<ITargetPreconditionCheck> preconditionChecks);

        StartScriptCommand TentacleUpgradeCheckExitCode(string installId);

        StartScriptCommand TentacleUpgradeCollectLogs(string installId);

        StartScriptCommand TentacleUpgradeClean(string installId);

        StartScriptCommand CalamariIsUpToDate(IEnumerable<ITargetPreconditionCheck> preconditionChecks, BundledPackageDetails packageDetails);

        StartScriptCommand ImportCertificate(TargetManifest targetManifest,
            IEnumerable<ITargetPreconditionCheck> preconditionChecks, BundledPackageDetails packageDetails);

        StartScriptCommand ExtractCalamariPackage(Stream calamariPackageFile, BundledPackageDetails packageDetails, Stream supportPackageFile, BundledPackageDetails supportPackage);
    }
}
