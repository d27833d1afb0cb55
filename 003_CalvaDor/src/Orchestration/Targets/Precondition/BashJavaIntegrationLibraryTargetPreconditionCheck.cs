/*
 * Specialises the bundled-package check for the Java integration library. The package is fixed to
 * BundledPackage.JavaLibrary, and the bash fragment also exports the library's install path.
 */
using Octopus.Core.Model.Machines;
using Octopus.Core.Tasks;
using Octopus.Core.Threading;
using CalvaDor.Orchestration.Targets.Common;
using CalvaDor.Orchestration.Targets.Ssh;

namespace CalvaDor.Orchestration.Targets.Precondition
{
    class BashJavaIntegrationLibraryTargetPreconditionCheck : BashBundledPackageTargetPrecondition
    {
        static readonly BundledPackageDetails Package = BundledPackage.JavaLibrary;

        public BashJavaIntegrationLibraryTargetPreconditionCheck(IProcessWideMutex processWideMutex,
            Machine machine,
            IBashCommandFactory commandFactory,
            ITaskContext taskContext,
            IBundledPackageStore bundledPackageStore,
            SshPaths sshPaths) : base(processWideMutex, machine, commandFactory, taskContext, bundledPackageStore, Package, sshPaths)
        {
        }
        
        public override string ScriptFragment {
            get
            {
                // add some instructions on how the user can set the Java Integration package path 
                var environmentVariable = "export JavaIntegrationLibraryPackagePath=\""+SshPaths.CalamariInstallPath(Package)+"\"";
                // The export follows the base check on its own line, so it runs whether or not the
                // success marker was found.
                return base.ScriptFragment + "\n" + environmentVariable;
            }
        }
    }
}
