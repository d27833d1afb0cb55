/*
 * Chooses the execution that runs a server-side action under the non-resilient pipeline. It looks
 * up the planned action's definition, then compares its ActionHandlerType against a fixed series
 * of handler types, and the first match returns a success Result. Each branch builds its execution
 * either from services injected into this factory or from factories carried on the step props. An
 * unmatched handler type yields an error Result rather than an exception, so callers must check
 * the Result before using the execution. Injected services are shared by every execution built,
 * while the execution objects themselves are new on each call.
 */
using System;
using Octopus.Core.ExecutionsV2.AntiCorruptionLayer.ExecutionsToCore.WhenAChildDeploymentIsCompleted;
using Octopus.Core.ExecutionsV2.AntiCorruptionLayer.ExecutionsToCore.WhenAChildDeploymentIsInterrupted;
using Octopus.Core.ExecutionsV2.AntiCorruptionLayer.ExecutionsToCore.WhenAChildDeploymentIsRequested;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Orchestration;
using CalvaDor.ExecutionsV2.Model.Duplicated;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.Executions.ArgoCD;
using CalvaDor.ExecutionsV2.Model.Executions.ChildDeployments;
using CalvaDor.ExecutionsV2.Model.Executions.Jira;
using CalvaDor.ExecutionsV2.V1InV2Services;
using CalvaDor.Extensibility.JiraIntegration.API;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.ArgoCD;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.DeployRelease;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Email;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.HealthCheck;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Jira;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Manual;
using Octopus.Time;

namespace CalvaDor.ExecutionsV2.Model.Executions;

public class ServiceBasedServerActionHandlerExecutionsFactory : IServerActionHandlerExecutionsFactory
{
    readonly HealthChecker healthChecker;
    /// <summary>
    /// One instance, injected once, is handed to every health-check execution this factory builds,
    /// so any state it keeps is shared between them.
    /// </summary>
    readonly ServiceBasedUpdateMachinesInDeploymentExecution updateMachinesInDeploymentExecution;
    readonly IEmailSendingService emailSendingService;
    readonly IUnitOfWorkExecutor unitOfWorkExecutor;
    readonly ICreateAChildDeploymentService createAChildDeploymentService;
    /// <summary>
    /// Used only by the child-deployment wait execution built below.
    /// </summary>
    readonly ISleep sleep;
    readonly IChildDeploymentCompletedEventService childDeploymentCompletedEventService;
    readonly ILinkedInterruptionForChildDeploymentService linkedInterruptionForChildDeploymentService;
    readonly IJiraServiceDeskChangeRequestPublisher jiraServiceDeskChangeRequestPublisher;

    public ServiceBasedServerActionHandlerExecutionsFactory(
        HealthChecker healthChecker,
        ServiceBasedUpdateMachinesInDeploymentExecution updateMachinesInDeploymentExecution,
        IEmailSendingService emailSendingService,
        IUnitOfWorkExecutor unitOfWorkExecutor,
        ICreateAChildDeploymentService createAChildDeploymentService,
        ISleep sleep,
        IChildDeploymentCompletedEventService childDeploymentCompletedEventService,
        ILinkedInterruptionForChildDeploymentService linkedInterruptionForChildDeploymentService,
        IJiraServiceDeskChangeRequestPublisher jiraServiceDeskChangeRequestPublisher
    )
    {
        this.healthChecker = healthChecker;
        this.updateMachinesInDeploymentExecution = updateMachinesInDeploymentExecution;
        this.emailSendingService = emailSendingService;
        this.unitOfWorkExecutor = unitOfWorkExecutor;
        this.createAChildDeploymentService = createAChildDeploymentService;
        this.sleep = sleep;
        this.childDeploymentCompletedEventService = childDeploymentCompletedEventService;
        this.linkedInterruptionForChildDeploymentService = linkedInterruptionForChildDeploymentService;
        this.jiraServiceDeskChangeRequestPublisher = jiraServiceDeskChangeRequestPublisher;
    }

    /// <returns>An error if the action heard is not supported, otherwise, the executable ServerActionHandlerExecution object for the action type.</returns>
    public Result<ServerActionHandlerExecution> CreateServerActionHandlerExecution(DispatcherExecutionProps dispatcherExecutionProps)
    {
        var plannedAction = dispatcherExecutionProps.ActionCommand.Action;
        // A new registry is made on every call; only its ActionHandlerType is used to pick a
        // branch.
        var deploymentActionDefinition = new PretendDeploymentActionRegistry().GetDefinition(plannedAction);
        // Branches are checked in order and compare exact Type values, so a handler type that
        // derives from one of these will not match it.
        if (deploymentActionDefinition.ActionHandlerType == typeof(HealthCheckActionHandler))
        {
            // Wraps a health-check execution with a fresh Guid id together with the shared
            // update-machines execution, so machine variables can be updated after the check.
            return Result<ServerActionHandlerExecution>.CreateSuccess(new HealthCheckActionHandlerExecution(Guid.NewGuid(), new ServiceBasedHealthCheckExecution(Guid.NewGuid(), healthChecker), updateMachinesInDeploymentExecution));
        }

        if (deploymentActionDefinition.ActionHandlerType == typeof(EmailActionHandler))
        {
            return Result<ServerActionHandlerExecution>.CreateSuccess(ServiceBasedEmailActionHandlerExecution.Create(emailSendingService));
        }

        if (deploymentActionDefinition.ActionHandlerType == typeof(ManualActionHandler))
        {
            // Both inner executions come from factories on the step props, not from this factory,
            // so the step decides which interruption-creation and wait implementations run.
            return Result<ServerActionHandlerExecution>.CreateSuccess(ManualActionHandlerExecution.Create(
                dispatcherExecutionProps.StepExecutionProps.InterruptionCreationExecutionFactory.Create(),
                dispatcherExecutionProps.StepExecutionProps.WaitForInterruptionExecutionFactory.Create()
            ));
        }

        if (deploymentActionDefinition.ActionHandlerType == typeof(DeployReleaseActionHandler))
        {
            // Pairs a child-deployment creation execution with a wait execution; the wait
            // execution gets sleep, the completion event service, the linked-interruption service
            // and the unit-of-work executor.
            return Result<ServerActionHandlerExecution>.CreateSuccess(
                DeployReleaseActionHandlerExecution.Create(
                    new ServiceBasedCreateChildDeploymentExecution(createAChildDeploymentService),
                    new ServiceBasedWaitForChildDeploymentExecution(
                        sleep,
                        childDeploymentCompletedEventService,
                        linkedInterruptionForChildDeploymentService,
                        unitOfWorkExecutor)));
        }

        // This branch and the next need only the unit-of-work executor.
        if (deploymentActionDefinition.ActionHandlerType == typeof(WaitForArgoCDPullRequestsMergedActionHandler))
        {
            return Result<ServerActionHandlerExecution>.CreateSuccess(
                ServiceBasedWaitForArgoCDPullRequestsMergedActionHandlerExecution.Create(unitOfWorkExecutor));
        }

        if (deploymentActionDefinition.ActionHandlerType == typeof(TriggerArgoCDSyncActionHandler))
        {
            return Result<ServerActionHandlerExecution>.CreateSuccess(
                ServiceBasedTriggerArgoCDSyncActionHandlerExecution.Create(unitOfWorkExecutor));
        }

        if (deploymentActionDefinition.ActionHandlerType == typeof(VerifyArgoCDApplicationHealthyActionHandler))
        {
            // Built by a factory on the step props, like the manual branch, rather than from an
            // injected service.
            return Result<ServerActionHandlerExecution>.CreateSuccess(dispatcherExecutionProps.StepExecutionProps.VerifyArgoCDApplicationHealthyActionHandlerExecutionFactory.Create());
        }

        if (deploymentActionDefinition.ActionHandlerType == typeof(JiraServiceDeskActionHandler))
        {
            return Result<ServerActionHandlerExecution>.CreateSuccess(ServiceBasedJiraServiceDeskActionHandlerExecution.Create(jiraServiceDeskChangeRequestPublisher));
        }

        //Unfortunately, since the type is constructed on the fly in the worker from the ActionType string, we can't use the type, so we have to use the string.
        return Result<ServerActionHandlerExecution>.CreateError(
            KnownExecutionError.Create(new NotSupportedException($"Action ({dispatcherExecutionProps.ActionCommand.Action.ActionType}) is not currently supported with the V1 non-resilient execution pipeline.")));
    }
}
