/*
 * Pauses a deployment until the pull requests opened by an earlier Argo CD action are merged.
 * StartInternal returns Complete at once when the feature toggle is off, and fails when the action
 * names no triggering action. Otherwise, inside an outcome wrapper and a unit of work, it builds
 * pull request DTOs from the Argo CD custom properties, the triggering action name and the
 * evaluated variables. With no pull requests it logs and returns without pausing. With some, it
 * logs each one, creates an interruption, stores the interruption id under InterruptionIdKey and
 * pauses the task context. Instances come only from Create, and message handling throws.
 */
using System;
using System.Threading.Tasks;
using NServiceBus;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.ExecutionsV2.ServerTasks;
using Octopus.Core.Features.Kubernetes.ArgoCD.Executions;
using Octopus.Core.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.MessageContracts.Features.ServerTasks;
using Octopus.Variables.Special;

namespace CalvaDor.ExecutionsV2.Model.Executions.ArgoCD
{
    public class ServiceBasedWaitForArgoCDPullRequestsMergedActionHandlerExecution
        : WaitForArgoCDPullRequestsMergedActionHandlerExecution
    {
        private readonly IUnitOfWorkExecutor unitOfWorkExecutor;

        /// <summary>
        /// Private, so Create is the only way to build an instance; the base receives a fresh
        /// WaitForArgoCDPullRequestsMergedExecutionId.
        /// </summary>
        private ServiceBasedWaitForArgoCDPullRequestsMergedActionHandlerExecution(
            Guid id,
            IUnitOfWorkExecutor unitOfWorkExecutor
        ) : base(id, new WaitForArgoCDPullRequestsMergedExecutionId())
        {
            this.unitOfWorkExecutor = unitOfWorkExecutor;
        }

        public static ServiceBasedWaitForArgoCDPullRequestsMergedActionHandlerExecution Create(
            IUnitOfWorkExecutor unitOfWorkExecutor)
        {
            return new ServiceBasedWaitForArgoCDPullRequestsMergedActionHandlerExecution(
                Guid.NewGuid(), unitOfWorkExecutor);
        }

        protected override async Task<ExecutionOutcome> StartInternal(DispatcherExecutionProps props,
            IExecutionCancellation executionCancellation)
        {
            // The toggle is checked first, so when it is disabled there is no validation, no
            // logging and no interruption, only Complete.
            if (!await props.StepExecutionProps.ExecutionFeatureToggles.WaitForArgoCDPullRequestsFeatureToggle
                    .IsEnabled(executionCancellation.OperationCancellationToken))
            {
                return ExecutionOutcome.Complete();
            }

            var triggeringActionName = props.ActionCommand.Action.TriggeringActionName;

            // Validated before any unit of work starts, so a missing triggering action name
            // becomes a Failed outcome rather than an exception.
            if (triggeringActionName == null)
            {
                return ExecutionOutcome.Failed(KnownExecutionError.CreateActivityFailedError(
                    $"Action ({props.ActionCommand.Action.ActionType}) must have a {nameof(Octopus.Variables.Special.SpecialVariables.Action.ArgoCD.Input.TriggeringActionName)}."));
            }

            // The wrapper supplies the cancellation token that is passed on to the unit of work;
            // the outer operation token goes to the wrapper.
            return await ExecutionOutcome.CreateOutcomeForNonResilientExecutionAsync(async cancellationToken =>
            {
                await unitOfWorkExecutor.Execute<InterruptionCreationForPullRequestCompletionService>(
                    async (service, ct) =>
                    {
                        // A wrong custom properties type throws instead of returning Failed, so
                        // the exception leaves through the unit of work and the wrapper.
                        if (props.ActionCommand.CustomProperties is not ArgoCDActionCustomProperties
                            customProperties)
                        {
                            throw new InvalidOperationException(
                                $"The custom properties are not of type {nameof(ArgoCDActionCustomProperties)}");
                        }

                        var variables = props.EvaluateVariables();

                        // The builder receives the triggering action name together with the
                        // evaluated variables, so the pull requests it returns belong to that
                        // earlier action.
                        var pullRequests =
                            InterruptionPullRequestDtoBuilder.FromArgoCDActions(customProperties,
                                triggeringActionName, variables);

                        // When the list is empty, no interruption is created and the task is not
                        // paused, so the action finishes without waiting.
                        if (pullRequests.Count == 0)
                        {
                            props.TaskLogForActionAndTarget.Info(
                                "No pull requests were created, so there is nothing to wait for");
                            return;
                        }

                        props.TaskLogForActionAndTarget.Info(
                            "Pausing the deployment while waiting for the created pull requests to be merged:");

                        foreach (var pr in pullRequests)
                        {
                            // Each pull request is logged as a markdown-style link; for example,
                            // title "Update image" with number 12 prints "- [Update image (#12)]("
                            // followed by its URI and ")".
                            props.TaskLogForActionAndTarget.Info(
                                $"- [{pr.PullRequestTitle} (#{pr.PullRequestNumber})]({pr.PullRequestUri})");
                        }

                        // Unlike the health-check variant, the result is not null-checked; its
                        // Value is stored directly below.
                        var interruptionId = await service.CreateInterruption(
                            props.SpaceId,
                            props.ActionName,
                            props.TaskLogForActionAndTargetCorrelationId,
                            props.ServerTaskId,
                            props.ExecutionPlan.ProjectId,
                            props.StepExecutionProps.DeploymentPlan.Environment.Id,
                            props.ExecutionPlan.Tenant?.Id,
                            props.ExecutionPlan.Execution.Id,
                            props.ExecutionPlan.Execution.ExecutionType,
                            pullRequests,
                            ct);

                        // The id is written before pausing so the resumed step can find it under
                        // the shared InterruptionIdKey.
                        props.ActionCommand.Action.Context[InterruptionIdKey] = interruptionId.Value;
                        props.StepExecutionProps.TaskContext.Pause();
                    },
                    cancellationToken,
                    "StartInternal");
            }, executionCancellation.OperationCancellationToken);
        }

        protected override Task<ExecutionOutcome> HandleInternal(DispatcherExecutionProps props, IMessage message,
            IExecutionCancellation executionCancellation)
        {
            // Every call throws; this execution completes its work in StartInternal.
            throw new NotSupportedException(
                "This component should only be used in the V1 pipeline and does not support message handling.");
        }
    }
}
