/*
 * Declares a factory that builds StartScriptCommand objects for a target, adding version, upgrade,
 * Calamari and certificate commands to the package deployment and staging commands it inherits.
 * Most of these methods take precondition checks or a TargetManifest describing the target.
 */
using System.Collections.Generic;
using System.IO;
using Octopus.Core.Model.Variables;
using Octopus.Tentacle.Contracts;
using Octopus.Worker.Common;
using Octopus.Worker.Scripting;

namespace Octopus.Worker.Tentacles
{
    public interface ITentacleCommandFactory : IPackageDeploymentCommandFactory, IPackageStagingCommandFactory
    {
        StartScriptCommand VersionCheck(IEnumerable<ITargetPreconditionCheck> preconditionChecks);

        /// <summary>
        /// Only this upgrade method receives the package stream and manifest; the three after it
        /// take just the install id.
        /// </summary>
        StartScriptCommand TentacleUpgradeBegin(string installId, Stream tentaclePackageFile, TargetManifest manifest);
        StartScriptCommand TentacleUpgradeCheckExitCode(string installId);
        StartScriptCommand TentacleUpgradeCollectLogs(string installId);
        StartScriptCommand TentacleUpgradeClean(string installId);

        StartScriptCommand CalamariIsUpToDate(IEnumerable<ITargetPreconditionCheck> preconditionChecks);

        StartScriptCommand ImportCertificate(TargetManifest targetManifest, IEnumerable<ITargetPreconditionCheck> preconditionChecks);
    }
}
