/*
 * Resolves PowerShell package folders with the base generator rooted at the TentacleHome
 * environment expressions, except that the plain Calamari package gets its own folder.
 */
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartPackageInstallation;
using CalvaDor.Orchestration.ServerTasks.Deploy.DeploymentPackage;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Immediate.BootstrapperScriptGenerators
{
    public class OldToolLocationPowerShellBootstrapperScriptGenerator : PowerShellBootstrapperScriptGenerator
    {
        public OldToolLocationPowerShellBootstrapperScriptGenerator() : base("${env:TentacleHome}", "#{env:TentacleHome}")
        {
        }

        public override string GetPackageFolder(IDeploymentPackageVersion packageVer, PackageFolderUsage usage)
        {
            // Only the exact ID "Calamari" maps to HomeFolder\Calamari\{Version}. Unlike the bash
            // generator, "Calamari.*" IDs fall through to the base layout.
            if (packageVer.PackageId.Equals("Calamari"))
                return HomeFolder + "\\Calamari\\" + packageVer.Version;
            return base.GetPackageFolder(packageVer, usage);
        }
    }
}
