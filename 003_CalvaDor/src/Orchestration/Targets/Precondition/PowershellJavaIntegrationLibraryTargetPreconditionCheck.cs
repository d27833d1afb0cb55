/*
 * Extends the generic bundled-package check for the Java library package. After the base
 * PowerShell fragment tests for the extracted package, the script also sets
 * JavaIntegrationLibraryPackagePath to that package's folder under TentacleHome\Calamari. Upgrade
 * and resolution come unchanged from the base class.
 */
using Octopus.Core.Model.Machines;
using Octopus.Core.Tasks;
using Octopus.Core.Threading;
using CalvaDor.Orchestration.Targets.Common;
using CalvaDor.Orchestration.Targets.Preconditions;
using CalvaDor.Orchestration.Targets.Tentacles;
using Octopus.Tentacle.Contracts;

namespace CalvaDor.Orchestration.Targets.Precondition
{
    class PowershellJavaIntegrationLibraryTargetPreconditionCheck : TentacleBundledPackageTargetPrecondition
    {
        static readonly BundledPackageDetails Package = BundledPackage.JavaLibrary;
        
        public PowershellJavaIntegrationLibraryTargetPreconditionCheck(IBundledPackageStore bundledPackageStore, IProcessWideMutex processWideMutex, ITaskContext taskContext, Machine machine, ITentacleCommandFactory commandFactory, IScriptObserver observer, IScriptService scripts) : base(bundledPackageStore, processWideMutex, taskContext, machine, commandFactory, observer, scripts, Package)
        {

        }

        public override string ScriptFragment
        {
            get
            {
                // Example: JavaLibrary has subfolder "JavaLib" and no platform, so with store
                // version 1.2.3 the value ends in Calamari\JavaLib\1.2.3\; the backslash is passed
                // explicitly to match the rest of this path.
                var pwshFragment =
                    "$env:JavaIntegrationLibraryPackagePath=\"$($env:TentacleHome)\\Calamari\\" +
                    Package.GetPackageFolderName('\\') +
                    BundledPackageStore.GetVersion(Package) +
                    "\\\"";
  
                return base.ScriptFragment + "\n" + pwshFragment;
            }
        }
    }
}
