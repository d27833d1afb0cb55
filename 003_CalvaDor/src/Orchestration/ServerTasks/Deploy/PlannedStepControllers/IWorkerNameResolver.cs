using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.ExecutionsV2.Planning;
using CalvaDor.ExecutionsV2.Model.Cancellation;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers
{
    public interface IWorkerNameResolver
    {
        /// <summary>
        /// Resolves the worker name at step level. Legacy tasks use WorkerNameForActionAndTarget
        /// instead.
        /// </summary>
        Task<string> WorkerNameForStep(PlannedStep step, IExecutionCancellation executionCancellation);
        /// <summary>
        /// This method should only be used by legacy deployment tasks
        /// Since the manifest for a specific deployment target combines both action and step variables
        /// it isn't possible to have an accurate resolution outside of a specific target
        /// We need both the action and target, and need the calling method to create a task log
        /// E.g. have you included machine metadata, password for a specific account, etc
        ///
        /// This method should be removed in favour of ResolveForActionCommandAndTarget when all legacy tasks are removed
        /// This method is here to only provide the legacy task the behaviour it expects
        /// </summary>
        Task<string> WorkerNameForActionAndTarget(PlannedAction action, ExecutionsDeploymentTarget targetContext, IExecutionCancellation executionCancellation);
    }
}
