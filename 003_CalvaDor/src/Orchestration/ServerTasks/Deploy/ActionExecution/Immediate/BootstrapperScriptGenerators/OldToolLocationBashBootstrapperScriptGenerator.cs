/*
 * Resolves bash package folders, placing Calamari packages under the SSH TentacleHome's Calamari
 * directory and leaving every other package to the base generator.
 */
using CalvaDor.Orchestration.Targets.Ssh;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartPackageInstallation;
using CalvaDor.Orchestration.ServerTasks.Deploy.DeploymentPackage;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Immediate.BootstrapperScriptGenerators
{
    public class OldToolLocationBashBootstrapperScriptGenerator : BashBootstrapperScriptGenerator
    {
        readonly ISshPaths sshPaths;

        public OldToolLocationBashBootstrapperScriptGenerator(ISshPaths sshPaths) : base(sshPaths)
        {
            this.sshPaths = sshPaths;
        }

        public override string GetPackageFolder(IDeploymentPackageVersion packageVer, PackageFolderUsage usage)
        {
            var packageId = packageVer.PackageId;
            // IDs not starting with "Calamari" use the base layout.
            if (!packageId.StartsWith("Calamari"))
                return base.GetPackageFolder(packageVer, usage);

            if (packageId.Equals("Calamari"))
                return sshPaths.TentacleHome + "/Calamari/" + packageVer.Version;
            
            // Strips the "Calamari." prefix, so package "Calamari.Cloud" at version V resolves to
            // {TentacleHome}/Calamari/Cloud/V.
            packageId = packageId.Substring("Calamari.".Length);
            return sshPaths.TentacleHome + "/Calamari/" + packageId + "/" + packageVer.Version;
        }
    }
}
