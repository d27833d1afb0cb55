/*
 * Declares the operations the server performs against a deployment target. Package staging returns
 * the staged package, and every other operation returns a ScriptResult. Staging takes delta
 * compression and cache options and a flag for downloading on the deployment target. The other
 * operations cover Java deployment and integration calls, Tomcat certificate deployment, retention
 * cleanup, connectivity and health checks, an upgrade, Calamari updates, package transfer and
 * certificate import.
 */
using System.Collections.Generic;
using Octopus.Core.Model.Variables;
using Octopus.Core.Packages;
using Octopus.Core.Resources;
using CalvaDor.Orchestration.Targets.Common;
using CalvaDor.Orchestration.Targets.Scripting;
using CalvaDor.Orchestration.Targets.Ssh;
using CalvaDor.Orchestration.Targets.Tentacles;

namespace CalvaDor.Orchestration.Targets
{
    public interface ITarget
    {
        StagedPackage StagePackage(PackageIdentity packageIdentity, IDeploymentPackageDownloader deploymentPackageDownloader, DeltaCompressionOptions deltaCompressionOptions, PackageCacheOptions packageCacheOptions, bool downloadOnDeploymentTarget, PackageAcquisitionContext context);
        ScriptResult DeployJavaPackage(StagedPackage stagedPackage, TargetManifest targetManifest);
        ScriptResult InvokeJavaIntegrationLibrary(string javaClass, IEnumerable<KeyValuePair<string, string>> environmentVariables, TargetManifest targetManifest);
        ScriptResult DeployTomcatCertificate(string javaClass, IEnumerable<KeyValuePair<string, string>> environmentVariables, TargetManifest targetManifest);
        ScriptResult Clean(string retentionPolicySet, RetentionUnit unit, int quantity, TargetManifest targetManifest);
        ScriptResult CheckConnectivity();
        ScriptResult CheckHealth();
        ScriptResult Upgrade(TargetManifest manifest);
        ScriptResult UpdateCalamari();
        ScriptResult TransferPackage(string filePath, bool useCalamari, TargetManifest targetManifest);
        ScriptResult ImportCertificate(TargetManifest targetManifest);
    }
}
