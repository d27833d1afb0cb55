/*
 * Builds an ActionExecutorExecution for one action, choosing how the executor is made by where the
 * action runs: on a deployment target, on a leased worker, or on the built-in worker. Create
 * resolves the action handler, then loads the deployment target named by the specification into a
 * field that the three location-specific methods read, so those methods rely on Create having run
 * first. Each branch creates an executor, reads the no-op-when-skipping toggle, builds the action
 * handler context and service message publisher, and hands them to ActionExecutorExecution.Create.
 * Failures come back as error Results, not thrown exceptions.
 */
using System;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Machines;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.Machines;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Package;
using CalvaDor.Orchestration.Targets;

namespace CalvaDor.ExecutionsV2.Model.Executions;

public class ActionExecutorExecutionFactory : IActionExecutorExecutionFactory
{
    /// <summary>
    /// Read once per branch before the context is built, so the toggle's state at creation time
    /// decides how skipped deploy-package steps behave for this execution.
    /// </summary>
    readonly UseNoOpCommandWhenSkippingInDeployPackageStepFeatureToggle useNoOpCommandWhenSkippingFeatureToggle;

    public ActionExecutorExecutionFactory(
        UseNoOpCommandWhenSkippingInDeployPackageStepFeatureToggle useNoOpCommandWhenSkippingFeatureToggle)
    {
        this.useNoOpCommandWhenSkippingFeatureToggle = useNoOpCommandWhenSkippingFeatureToggle;
    }

    /// <summary>
    /// Holds the target loaded by the latest Create call, or null when the specification names
    /// none. The worker branches pass it on unchanged, so the context builder gets a target only
    /// when one was named.
    /// </summary>
    ExecutionsDeploymentTarget? executionsDeploymentTarget;

    public async Task<Result<ActionExecutorExecution>> Create(NewActionDispatcherExecutionProps props, ActionExecutorExecution.Specification specification, IExecutionCancellation executionCancellation)
    {
        // A null handler ends creation here, before any target lookup or executor is made.
        var actionHandler =
            await props.DispatcherExecutionProps.ActionHandlerResolver.Resolve(props.DispatcherExecutionProps.ActionCommand, executionCancellation.OperationCancellationToken);
        if (actionHandler == null)
            return Result<ActionExecutorExecution>.CreateError(KnownExecutionError.Create(new InvalidOperationException("Action handler could not be resolved.")));

        // Loaded before the switch because the deployment-target branch returns an error without
        // it, while the worker branches forward whatever is here.
        executionsDeploymentTarget = await GetExecutionsDeploymentTarget(props, specification, executionCancellation);

        // An enum value outside the three known locations falls to the last arm and yields an
        // error Result rather than throwing.
        return specification.ExecutionLocation switch
        {
            ActionExecutorExecution.ExecutionLocation.OnDeploymentTarget => await CreateActionExecutorExecutionForDeploymentTarget(
                props,
                specification,
                actionHandler,
                executionCancellation),
            ActionExecutorExecution.ExecutionLocation.OnLeasedWorker => await CreateActionExecutorExecutionForLeasedWorker(
                props,
                specification,
                actionHandler,
                executionCancellation),
            ActionExecutorExecution.ExecutionLocation.OnBuiltInWorker => await CreateActionExecutorExecutionForBuiltInWorker(
                props,
                specification,
                actionHandler,
                executionCancellation),
            _ => Result<ActionExecutorExecution>.CreateError(KnownExecutionError.Create(new InvalidOperationException("This should not happen! Invalid execution location.")))
        };
    }

    async Task<Result<ActionExecutorExecution>> CreateActionExecutorExecutionForDeploymentTarget(
        NewActionDispatcherExecutionProps props,
        ActionExecutorExecution.Specification specification,
        IActionHandler actionHandler,
        IExecutionCancellation executionCancellation)
    {
        // Precondition for this branch: the specification must name a target that the read model
        // could load.
        if (executionsDeploymentTarget == null)
            return Result<ActionExecutorExecution>.CreateError(KnownExecutionError.Create(new InvalidOperationException("This should not happen! Execution location is on a deployment target, but no deployment target was provided.")));

        // One ticket, derived from the server task id, goes to both the executor factory and the
        // file namer for this target.
        var scriptTicket = ScriptTicketFactory.Create(props.ServerTaskId.Value);
        var actionExecutor = await props.DispatcherExecutionProps.StepExecutionProps.ExecutorFactory.Create(
            executionsDeploymentTarget,
            scriptTicket,
            executionCancellation.OperationCancellationToken);

        // The target's machine id selects which staged package path and package acquisition
        // information apply to this machine.
        var machineId = executionsDeploymentTarget.Id.ToMachineId();
        var actionCommand = props.DispatcherExecutionProps.ActionCommand;
        var useNoOpCommandWhenSkipping = await useNoOpCommandWhenSkippingFeatureToggle.IsEnabled(executionCancellation.OperationCancellationToken);
        var (actionHandlerContext, deploymentServiceMessagesPublisher) = props.DispatcherExecutionProps.StepExecutionProps.ActionHandlerContextAndServiceMessagesPublisher.Get(
            actionCommand,
            executionsDeploymentTarget,
            props.TargetManifest,
            props.DispatcherExecutionProps.TaskLogForActionAndTarget,
            actionHandler,
            actionExecutor,
            actionCommand.GetStagedPackage(machineId)?.FullPathOnRemoteMachine,
            actionCommand.GetPackageAcquisitionInformation(machineId),
            specification.ActionContainerDetails,
            props.DispatcherExecutionProps.StepExecutionProps.FileNamerFactory.CreateForMachine(executionsDeploymentTarget, scriptTicket),
            useNoOpCommandWhenSkipping,
            executionCancellation
        );

        // No worker is passed because the action runs on the target itself; when reached through
        // Create the location comparison is true here.
        return await ActionExecutorExecution.Create(
            props,
            null,
            actionHandler,
            specification.ActionContainerDetails,
            specification.ExecutionLocation == ActionExecutorExecution.ExecutionLocation.OnDeploymentTarget,
            actionHandlerContext,
            actionExecutor,
            deploymentServiceMessagesPublisher,
            executionCancellation.OperationCancellationToken
        );
    }

    async Task<Result<ActionExecutorExecution>> CreateActionExecutorExecutionForLeasedWorker(
        NewActionDispatcherExecutionProps props,
        ActionExecutorExecution.Specification specification,
        IActionHandler actionHandler,
        IExecutionCancellation executionCancellation)
    {
        // Precondition for this branch: a leased-worker location needs the worker itself in the
        // specification.
        if (specification.ExecutionsWorker == null)
            return Result<ActionExecutorExecution>.CreateError(KnownExecutionError.Create(new InvalidOperationException("This should not happen! Execution location is on a worker, but no worker was provided.")));

        var scriptTicket = ScriptTicketFactory.Create(props.ServerTaskId.Value);
        var actionExecutor = await props.DispatcherExecutionProps.StepExecutionProps.ExecutorFactory.Create(
            specification.ExecutionsWorker,
            scriptTicket,
            executionCancellation.OperationCancellationToken);

        var actionCommand = props.DispatcherExecutionProps.ActionCommand;
        // A staged package path is looked up by the worker's machine id only when a package worker
        // is used; otherwise no path is given, and acquisition information is looked up with a
        // null machine id.
        var stagedPackagePath = specification.IsUsingPackageWorker
            ? actionCommand.GetStagedPackage(specification.ExecutionsWorker.Id.ToMachineId())?.FullPathOnRemoteMachine
            : null;
        var useNoOpCommandWhenSkipping = await useNoOpCommandWhenSkippingFeatureToggle.IsEnabled(executionCancellation.OperationCancellationToken);

        var (actionHandlerContext, deploymentServiceMessagesPublisher) = props.DispatcherExecutionProps.StepExecutionProps.ActionHandlerContextAndServiceMessagesPublisher.Get(
            actionCommand,
            executionsDeploymentTarget,
            props.TargetManifest,
            props.DispatcherExecutionProps.TaskLogForActionAndTarget,
            actionHandler,
            actionExecutor,
            stagedPackagePath,
            actionCommand.GetPackageAcquisitionInformation(null),
            specification.ActionContainerDetails,
            props.DispatcherExecutionProps.StepExecutionProps.FileNamerFactory.CreateForMachine(specification.ExecutionsWorker, scriptTicket),
            useNoOpCommandWhenSkipping,
            executionCancellation
        );

        // The worker is handed on and the on-target flag is false.
        return await ActionExecutorExecution.Create(
            props,
            specification.ExecutionsWorker,
            actionHandler,
            specification.ActionContainerDetails,
            false,
            actionHandlerContext,
            actionExecutor,
            deploymentServiceMessagesPublisher,
            executionCancellation.OperationCancellationToken
        );
    }

    async Task<Result<ActionExecutorExecution>> CreateActionExecutorExecutionForBuiltInWorker(
        NewActionDispatcherExecutionProps props,
        ActionExecutorExecution.Specification specification,
        IActionHandler actionHandler,
        IExecutionCancellation executionCancellation)
    {
        // The built-in worker uses its own executor factory that takes only the cancellation
        // token, so no script ticket or machine is involved.
        var actionExecutor = await props.DispatcherExecutionProps.StepExecutionProps.BuiltInWorkerExecutorFactory.Create(executionCancellation.OperationCancellationToken);

        var actionCommand = props.DispatcherExecutionProps.ActionCommand;
        var useNoOpCommandWhenSkipping = await useNoOpCommandWhenSkippingFeatureToggle.IsEnabled(executionCancellation.OperationCancellationToken);

        // The package path comes from the server-side package's full path, and a default file
        // namer replaces the machine-specific one.
        var (actionHandlerContext, deploymentServiceMessagesPublisher) = props.DispatcherExecutionProps.StepExecutionProps.ActionHandlerContextAndServiceMessagesPublisher.Get(
            actionCommand,
            executionsDeploymentTarget,
            props.TargetManifest,
            props.DispatcherExecutionProps.TaskLogForActionAndTarget,
            actionHandler,
            actionExecutor,
            actionCommand.GetServerPackage()?.FullPath,
            actionCommand.GetPackageAcquisitionInformation(null),
            specification.ActionContainerDetails,
            props.DispatcherExecutionProps.StepExecutionProps.FileNamerFactory.CreateDefaultFileNamer(),
            useNoOpCommandWhenSkipping,
            executionCancellation
        );

        // Neither a worker nor the on-target flag is set for built-in worker runs.
        return await ActionExecutorExecution.Create(
            props,
            executionsWorker: null,
            actionHandler,
            specification.ActionContainerDetails,
            false,
            actionHandlerContext,
            actionExecutor,
            deploymentServiceMessagesPublisher,
            executionCancellation.OperationCancellationToken
        );
    }

    /// <summary>
    /// Skips the read model entirely when no target id is given; otherwise returns whatever the
    /// read model yields for that id.
    /// </summary>
    static async Task<ExecutionsDeploymentTarget?> GetExecutionsDeploymentTarget(NewActionDispatcherExecutionProps props, ActionExecutorExecution.Specification specification, IExecutionCancellation executionCancellation)
    {
        return specification.ExecutionsDeploymentTargetId == null ?
                null
                : await props.DispatcherExecutionProps.StepExecutionProps.DeploymentTargetsReadModel.Get(specification.ExecutionsDeploymentTargetId, executionCancellation.OperationCancellationToken);
    }
}
