/*
 * The operations a worker offers for one target: staging packages, running scripts and
 * deployments, retention cleaning, connectivity and health checks, upgrades and Calamari updates.
 * It also covers precondition resolution, file transfer and certificate import. Staging returns a
 * StagedPackage, which DeployPackage and RunScriptFromPackage take back; the other operations
 * return a ScriptResult.
 */
using Octopus.Core.Packages;
using Octopus.Core.Resources;
using Octopus.Core.Model.Variables;
using Octopus.Worker.Scripting;
using Octopus.Worker.Common;

namespace Octopus.Worker
{
    public interface IWorker
    {
        /// <summary>
        /// The flags say whether delta compression may be used, whether the target downloads the
        /// package itself, and whether the step is raw scripting; AzureWorker reads none of them.
        /// </summary>
        StagedPackage StagePackage(PackageIdentifier packageIdentifier,
            IDeploymentPackageDownloader deploymentPackageDownloader,
            bool deltaCompressionEnabled,
            bool downloadOnDeploymentTarget,
            bool isRawScriping,
            PackageAcquisitionContext context);

        ScriptResult RunScript(string scriptBody, ScriptSyntax syntax, TargetManifest targetManifest, bool isViaConsole);

        ScriptResult RunScriptRaw(string scriptBody);

        ScriptResult RunScriptFromPackage(StagedPackage stagedPackage, string scriptFileName,
            string scriptParameters, TargetManifest targetManifest);

        ScriptResult DeployPackage(StagedPackage stagedPackage, TargetManifest targetManifest);

        ScriptResult Clean(string retentionPolicySet, RetentionUnit unit, int quantity, TargetManifest targetManifest);

        // This will check the server can connect to this endpoint.
        ScriptResult CheckConnectivity();

        // This will check that the worker is operational.
        ScriptResult CheckHealth();

        // This will mitigate breaking changes in the contract.
        ScriptResult Upgrade(TargetManifest manifest);

        ScriptResult UpdateCalamari();

        ScriptResult ExecutePrecondition(ITargetPreconditionCheck targetPreconditionCheck);

        ScriptResult TransferPackage(string filePath, bool useCalamari, TargetManifest targetManifest);

        ScriptResult ImportCertificate(TargetManifest targetManifest);
    }
}
