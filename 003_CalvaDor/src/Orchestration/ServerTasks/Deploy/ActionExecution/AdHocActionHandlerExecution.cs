/*
 * Runs an ad hoc action handler either on a deployment target or on a worker, then logs the exit
 * code and lets SuccessArbitrator throw if the result is unsuccessful. Both paths build a
 * TargetManifest from the supplied variables and wrap its variables as action-and-target scoped
 * variables. They then pick an IExecutor for the machine and hand the handler a context whose
 * command builders all run through that executor. For targets, ExecuteOnCorrectMachine decides
 * whether the script runs on the target itself, on the built-in worker, or on a leased worker.
 */
using Octopus.CoreUtilities;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.CommandBuilders;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps;
using CalvaDor.Orchestration.Workers;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Machines.Workers;
using Octopus.Core.Model.Variables;
using Octopus.Variables;
using Octopus.Core.Tasks;
using Octopus.Shared;
using Octopus.Core.Variables;
using Octopus.Shared.Diagnostics;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution
{
    public class AdHocActionHandlerExecution
    {
        readonly ILogWithContext log = Log.Octopus();
        readonly IExecutorFactory executorFactory;
        readonly IWorkerLeaserFactory workerLeaserFactory;

        public AdHocActionHandlerExecution(IExecutorFactory executorFactory, IWorkerLeaserFactory workerLeaserFactory)
        {
            this.executorFactory = executorFactory;
            this.workerLeaserFactory = workerLeaserFactory;
        }

        /// <summary>
        /// The exit code is logged before the success check so that it still reaches the log when
        /// ThrowIfNotSuccessful throws.
        /// </summary>
        public IActionHandlerResult Execute(ITaskContext context, VariableCollection variables, DeploymentTarget deploymentTarget, IActionHandler actionHandler)
        {
            var targetManifest = new TargetManifest(variables);
            var result = ExecuteOnCorrectMachine(context, deploymentTarget, actionHandler, targetManifest);
            log.Info($"Exit code: {result.ExitCode}");
            SuccessArbitrator.ThrowIfNotSuccessful(result);
            return result;
        }

        /// <summary>
        /// No machine selection happens here: the executor is created for the given worker, and
        /// that worker is also passed as the handler's target machine.
        /// </summary>
        public IActionHandlerResult Execute(ITaskContext context, VariableCollection variables, Worker worker, IActionHandler actionHandler)
        {
            var targetManifest = new TargetManifest(variables);
            var action = new ActionAndTargetScopedVariables(targetManifest.GetVariables());

            var executor = executorFactory.Create(log, worker, context);
            var result = InvokeActionHandler(worker, actionHandler, action, executor, targetManifest);
            log.Info($"Exit code: {result.ExitCode}");
            SuccessArbitrator.ThrowIfNotSuccessful(result);
            return result;
        }

        private IActionHandlerResult ExecuteOnCorrectMachine(
            ITaskContext context, 
            DeploymentTarget deploymentTarget,
            IActionHandler actionHandler,
            TargetManifest targetManifest)
        {
            var action = new ActionAndTargetScopedVariables(targetManifest.GetVariables());
            
            // Executor choice is ordered. A target whose endpoint can run work itself gets its own
            // executor. Otherwise the built-in worker is used if the leaser would pick it. Only
            // then is a worker actually leased.
            if (!deploymentTarget.Endpoint.AlwaysRequiresAWorker)
            {
                var executor = executorFactory.Create(log, deploymentTarget, context);
                return InvokeActionHandler(deploymentTarget, actionHandler, action, executor, targetManifest);
            }

            if (workerLeaserFactory.WouldLeaseBuiltInWorkerForTarget(deploymentTarget))
            {
                var executor = executorFactory.CreateForBuiltInWorker(log, context);
                return InvokeActionHandler(deploymentTarget, actionHandler, action, executor, targetManifest);
            }

            // The lease lasts for the using block, so the worker is released only after the
            // handler returns or throws, never while it is still running.
            using (var releaser = ReleaseWorkersILeased.NewWorkerReleaser(workerLeaserFactory, context.TaskId, deploymentTarget.AsSome()))
            {
                var executor = executorFactory.Create(log, releaser.Worker, context);
                return InvokeActionHandler(deploymentTarget, actionHandler, action, executor, targetManifest);
            }
        }

        private IActionHandlerResult InvokeActionHandler(Machine target, IActionHandler actionHandler, ActionAndTargetScopedVariables actionAndTargetScopedVariables, IExecutor executor, TargetManifest targetManifest)
        {
            // Unless the target is also a DeploymentTarget, as with a plain worker, the context
            // receives a null deployment target. Each factory call creates a new builder bound to
            // the same executor, and Calamari commands are labelled "AdHocAction" with no extra
            // Maybe value.
            var context = new ActionHandlerContext(log, actionAndTargetScopedVariables, target as DeploymentTarget,
                rawScriptCommandBuilderFactory: () => new RawScriptCommandBuilder(executor),
                runCalamariCommandBuilderFactory: (flavour, calamariCommand) => new RunCalamariCommandBuilder("AdHocAction", flavour, calamariCommand, executor, targetManifest, actionAndTargetScopedVariables, Maybe<string>.None));

            try
            {
                return actionHandler.Execute(context);
            }
            catch (KnownDeploymentFailureException e)
            {
                // Known deployment failures become controlled failures, and the original exception
                // is kept as the inner exception. Other exceptions propagate unchanged.
                throw new ControlledFailureException(e.Message, e);
            }
        }
    }
}
