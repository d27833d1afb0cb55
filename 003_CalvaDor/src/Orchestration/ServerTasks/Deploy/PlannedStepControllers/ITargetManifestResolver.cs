using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Machines;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers
{
    /// <summary>
    /// Resolves the manifest for one action command on one target. The result is specific to that
    /// target, so it must not be reused for other targets.
    /// </summary>
    public interface ITargetManifestResolver
    {
        /*
         * This method should only be used by legacy deployment tasks
         * Since the manifest for a specific deployment target combines both action and step variables
         * it isn't possible to have an accurate resolution outside of a specific target
         * E.g. have you included machine metadata, password for a specific account, etc
         *
         * This method should be removed in favour of ResolveForActionCommandAndTarget when all legacy tasks are removed
         * This method is here to only provide the legacy task the behaviour it expects
         */
        Task<TargetManifest> ResolveForActionCommandAndTarget(
            ActionCommand actionCommand,
            ExecutionsDeploymentTarget targetContext,
            ITaskLog taskLog,
            CancellationToken cancellationToken);
    }
}
