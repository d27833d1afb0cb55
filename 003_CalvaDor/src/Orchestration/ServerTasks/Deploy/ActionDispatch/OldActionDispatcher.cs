/*
 * Fallback dispatcher that runs an action either on the server or against a deployment target. It
 * first builds the target manifest and registers its sensitive values with the task log, then
 * branches on whether a target was supplied. Each branch records execution-context output
 * variables for its location. It then hands a delegate to guidance.Execute together with a display
 * name, whether the action is required, the log and the caller's token. Inside that delegate the
 * matching handler is created and run.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Tags;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.Model.Variables;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution;
using CalvaDor.Orchestration.Targets;
using Octopus.Shared;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch
{
    public class OldActionDispatcher : IFallbackActionDispatcher
    {
        readonly IGuidance guidance;
        readonly IActionHandlerFactory actionHandlers;
        readonly TagTesterFactory tagTesterFactory;

        public OldActionDispatcher(IGuidance guidance, IActionHandlerFactory actionHandlers,
            TagTesterFactory tagTesterFactory)
        {
            this.guidance = guidance;
            this.actionHandlers = actionHandlers;
            this.tagTesterFactory = tagTesterFactory;
        }

        public async Task Dispatch(ActionCommand command,
            ExecutionsDeploymentTarget? deploymentTarget,
            ITaskLog taskLog,
            CancellationToken cancellationToken)
        {
            // Sensitive values are registered before either branch runs, so they are known to the
            // log before any handler writes to it.
            var targetManifest = command.GetTargetManifest(tagTesterFactory, taskLog, deploymentTarget);
            taskLog.WithSensitiveValues(targetManifest.GetSensitiveVariables().Select(v => v.Value)
                .ToArray());
            // A null target means the action runs on the server; any target sends it down the
            // target path.
            if (deploymentTarget == null)
                await DispatchServerAction(command, taskLog, cancellationToken);
            else
                await DispatchWorkerAction(command, deploymentTarget, taskLog, cancellationToken);
        }


        async Task DispatchServerAction(ActionCommand command, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            // Server location, so no deployment target is passed.
            ActionCommandExtensionMethods.ContributeExecutionContextOutputVariablesForAction(command,
                SpecialVariables.Action.ExecutionContext.ExecutionLocation.Server, null, null, taskLog, tagTesterFactory);

            await guidance.Execute(async ct =>
            {
                // The handler is created inside the delegate, so a new one is made each time
                // guidance invokes the delegate.
                var serverAction = actionHandlers.CreateServerAction(command.Action);
                try
                {
                    await serverAction.Execute(command, taskLog, ct);
                }
                catch (KnownDeploymentFailureException e)
                {
                    throw new ControlledFailureException(e.Message, e);
                }
            }, command.Action.Name, command.Action.IsRequired, taskLog, cancellationToken: cancellationToken);
        }

        async Task DispatchWorkerAction(ActionCommand command, ExecutionsDeploymentTarget deploymentTarget, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            ActionCommandExtensionMethods.ContributeExecutionContextOutputVariablesForAction(command,
                SpecialVariables.Action.ExecutionContext.ExecutionLocation.DeploymentTarget,
                deploymentTarget, null, taskLog, tagTesterFactory);

            await guidance.Execute(async ct =>
            {
                var targetAction = actionHandlers.CreateTargetAction(command.Action);
                await targetAction.Execute(command, deploymentTarget, taskLog, ct);
            }, command.Action.Name + " on " + deploymentTarget.Name, command.Action.IsRequired, taskLog, cancellationToken: cancellationToken);
        }
    }
}
