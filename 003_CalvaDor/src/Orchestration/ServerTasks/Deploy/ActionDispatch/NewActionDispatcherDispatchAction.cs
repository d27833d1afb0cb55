/*
 * Runs one action's command and then works out what its output means for the deployment. The
 * handler's command is executed through a visitor that holds a Calamari executor and a raw-shell
 * executor. Its output variables are stored first. Its service messages are then processed and
 * applied to the target manifest and the action command. Only after that are the target-discovery
 * rule and the overall outcome checked. An optional timeout is linked to the caller's token, so
 * either one cancels both script execution and message processing. The finally block tells a
 * timeout apart from a caller cancellation when it logs.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Orchestration.ServerTasks.Deploy.ActionDispatch;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.MessageContracts.Features.Users;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionContainers;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch.ServiceMessageHandlers;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.CommandBuilders;
using CalvaDor.Orchestration.Targets.Tasks;
using Octopus.Shared;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch;

public class NewActionDispatcherDispatchAction
{
    readonly IActionCommandServiceMessageProcessor actionCommandServiceMessageProcessor;
    readonly IScriptFileResolver scriptFileResolver;
    readonly Serilog.ILogger logger;
    /// <summary>
    /// Output action names counted as creating a target; NoTargetsFound looks for any of them by
    /// exact, case-sensitive name.
    /// </summary>
    readonly string[] supportedTargetDiscoveryTypes;
    readonly Octopus.Variables.BaseTagTesterFactory tagTesterFactory;

    public NewActionDispatcherDispatchAction(IActionCommandServiceMessageProcessor actionCommandServiceMessageProcessor,
        IScriptFileResolver scriptFileResolver, Serilog.ILogger logger,
        Octopus.Variables.BaseTagTesterFactory tagTesterFactory)
    {
        this.actionCommandServiceMessageProcessor = actionCommandServiceMessageProcessor;
        this.scriptFileResolver = scriptFileResolver;
        this.logger = logger;
        this.tagTesterFactory = tagTesterFactory;
        supportedTargetDiscoveryTypes =
        [
            "createStepPackageTarget",
            "create-azureservicefabrictarget",
            "create-azurecloudservicetarget",
            "create-azurewebapptarget",
            "create-kubernetestarget"
        ];
    }

    /// <summary>
    /// Step order matters: output variables are stored before messages are processed, and effects
    /// are applied before success is judged, so a failed script's messages still reach the manifest
    /// and command.
    /// </summary>
    public async Task Dispatch(ActionCommand actionCommand, Core.ExecutionsV2.Machines.ExecutionsDeploymentTarget? deploymentTargetToExecuteOn,
        TargetManifest targetManifest, Extensibility.HostServices.Diagnostics.ITaskLog taskLogForTargetAndAction, Extensibility.Sashimi.Server.Contracts.ActionHandlers.IActionHandler actionHandler,
        Extensibility.Sashimi.Server.Contracts.ActionHandlers.IActionHandlerContext actionHandlerContext, IExecutor actionExecutor, TimeSpan? executionTimeout,
        ActionContainerDetails? actionContainerDetails, Core.ExecutionsV2.ServiceMessages.IDeploymentServiceMessagesPublisher serviceMessagesPublisher,
        CancellationToken cancellationToken)
    {
        // Without a timeout the caller's token is used unchanged, and the finally block never
        // warns.
        var linkedCancellationToken = cancellationToken;
        if (executionTimeout != null)
        {
            // The linked source cancels when the caller cancels or when the timeout elapses,
            // whichever comes first.
            var timeoutAfter = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutAfter.CancelAfter(executionTimeout.Value);
            linkedCancellationToken = timeoutAfter.Token;
            taskLogForTargetAndAction.Verbose($"This step is configured to timeout in {executionTimeout}");
        }

        try
        {
            // Package paths are logged only for package steps, once from the deployment manifest
            // view and once from the target manifest view.
            if (actionCommand.Action.IsPackageStep)
            {
                actionCommand.VerboseLogPathsForPackagesReferencedByActionFromDeploymentManifest(targetManifest,
                    deploymentTargetToExecuteOn, actionExecutor.TargetName, logger);
                actionCommand.VerboseLogPathsForPackagesReferencedByActionFromTargetManifest(targetManifest,
                    deploymentTargetToExecuteOn, actionExecutor.TargetName, logger);
            }

            // Both executors publish script output through the same service-message publisher, so
            // messages reach it whichever executor runs.
            var commandExecutor =
                new CalamariCommandExecutor(actionExecutor, taskLogForTargetAndAction, scriptFileResolver, actionContainerDetails,
                    new Core.Orchestration.Targets.Scripting.ScriptOutputActionHandler(serviceMessagesPublisher.Publish));
            var rawShellCommandExecutor = new RawShellCommandExecutor(actionExecutor, taskLogForTargetAndAction,
                new Core.Orchestration.Targets.Scripting.ScriptOutputActionHandler(serviceMessagesPublisher.Publish));
            var visitor = new ActionCommandExecutorVisitor(taskLogForTargetAndAction, commandExecutor, rawShellCommandExecutor);

            // Accept tells the visitor which kind of command the handler produced, so the
            // following ExecuteCommand can run it with the matching executor.
            actionHandler.GetCommand(actionHandlerContext, taskLogForTargetAndAction).Accept(visitor);

            var result = await visitor.ExecuteCommand(linkedCancellationToken);

            // If storing output variables fails, the exception is thrown before any service
            // message is processed, so the manifest and command are left as they were.
            var variableSetException = actionCommand.StoreOutputVariables(result.OutputVariables.Values, tagTesterFactory, taskLogForTargetAndAction, deploymentTargetToExecuteOn);
            if (variableSetException != null)
            {
                throw variableSetException;
            }

            // Messages are processed against the target manifest's variables, as the user who
            // started the deployment, and under the same linked token as the script.
            var actionHandlerResult = await actionCommandServiceMessageProcessor.Process(result.OutputActions.ToList(),
                targetManifest.VariableCollection.AsReadOnly().ToVariableCollection(), actionCommand.Deployment.DeployedById.ToUserId(),
                actionCommand.ConnectivityPolicy, actionCommand.Deployment.ManifestVariableSetId, taskLogForTargetAndAction,
                linkedCancellationToken);

            // Applied before the checks below, so these effects persist even when the action is
            // then reported as failed.
            actionHandlerResult.ApplyToTargetManifest(targetManifest);
            actionHandlerResult.ApplyToActionCommand(actionCommand);

            // Checked before the general outcome, so a script that succeeded but created no
            // targets still fails when discovery failure is required.
            if (TargetDiscoveryFailed(actionCommand, actionHandlerContext, result))
            {
                throw new ActionHandlerFailedException($"Target discovery step failed as no matching targets were found and FailTargetDiscovery is set to {actionCommand.Deployment.FailTargetDiscovery}", MapFromActionHandlerResultToExecutionsActionResult.Map(result));
            }
            // Throws for cancelled, timed-out or failed outcomes and returns normally on success.
            SuccessArbitrator.ThrowIfNotSuccessful(result);
        }
        catch (Extensibility.Sashimi.Server.Contracts.ActionHandlers.KnownDeploymentFailureException e)
        {
            throw new ControlledFailureException(e.Message, e);
        }
        finally
        {
            // Cancellation of the linked token while the caller's own token is still live can only
            // come from the timeout. For example, a 1-minute timeout logs "1 minute" and a
            // 2.5-minute one logs "2.5 minutes".
            if (linkedCancellationToken.IsCancellationRequested && !cancellationToken.IsCancellationRequested && executionTimeout.HasValue)
            {
                taskLogForTargetAndAction.Warn(
                    $"Execution timeout of {executionTimeout.Value.TotalMinutes} minute{(executionTimeout.Value.TotalMinutes.CompareTo(1d) == 0 ? "" : "s")} reached. Action {actionCommand.Action.Name} has been cancelled.");
            }
        }
    }

    bool TargetDiscoveryFailed(ActionCommand actionCommand, Extensibility.Sashimi.Server.Contracts.ActionHandlers.IActionHandlerContext actionHandlerContext, Extensibility.Sashimi.Server.Contracts.ActionHandlers.IActionHandlerResult actionHandlerResult)
    {
        // All three must hold. Without the discovery context variable, or when FailTargetDiscovery
        // is off, an empty result is accepted.
        return actionCommand.Deployment.FailTargetDiscovery && TargetDiscoveryContextVariablesPresent(actionHandlerContext) && NoTargetsFound(actionHandlerResult);
    }

    bool NoTargetsFound(Extensibility.Sashimi.Server.Contracts.ActionHandlers.IActionHandlerResult actionHandlerResult)
    {
        // For example, outputs named "create-kubernetestarget" and "setVariable" count as finding
        // a target, while outputs named only "setVariable" do not.
        return !actionHandlerResult.OutputActions.Any(a => supportedTargetDiscoveryTypes.Contains(a.Name));
    }

    bool TargetDiscoveryContextVariablesPresent(Extensibility.Sashimi.Server.Contracts.ActionHandlers.IActionHandlerContext actionHandlerContext)
    {
        var targetDiscoveryContextVariableValue = actionHandlerContext.Variables.Get("Octopus.TargetDiscovery.Context");
        // A missing variable gives null, and null?.Length > 0 is false, so absent and empty values
        // count the same.
        return targetDiscoveryContextVariableValue?.Length > 0;
    }
}
