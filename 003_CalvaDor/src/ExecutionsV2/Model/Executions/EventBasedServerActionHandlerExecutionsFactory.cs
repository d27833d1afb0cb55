/*
 * Maps an action to the server-side execution that runs it in the event-based pipeline. Each call
 * looks up the action's definition in a new PretendDeploymentActionRegistry. The definition's
 * ActionHandlerType is then compared with seven handler types in turn, and the first match returns
 * a success. Some executions are created directly; the manual intervention and ArgoCD health
 * executions come from factories on StepExecutionProps. Any other handler type produces an error
 * result rather than an exception.
 */
using System;
using CalvaDor.ExecutionsV2.Model.Duplicated;
using CalvaDor.ExecutionsV2.Model.Executions.ArgoCD;
using CalvaDor.ExecutionsV2.Model.Executions.ChildDeployments;
using CalvaDor.ExecutionsV2.Model.Executions.Jira;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.ArgoCD;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.DeployRelease;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Email;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.HealthCheck;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Jira;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Manual;

namespace CalvaDor.ExecutionsV2.Model.Executions
{
    public class EventBasedServerActionHandlerExecutionsFactory : IServerActionHandlerExecutionsFactory
    {
        public Result<ServerActionHandlerExecution> CreateServerActionHandlerExecution(DispatcherExecutionProps dispatcherExecutionProps)
        {
            var action = dispatcherExecutionProps.ActionCommand.Action;
            
            // The registry is created fresh on each call rather than shared.
            var actionHandlerRegistry = new PretendDeploymentActionRegistry();
            var actionDefinition = actionHandlerRegistry.GetDefinition(action);
            
            // The comparison is exact Type equality, so a subclass of a listed handler does not
            // match and falls through to the error.
            if (actionDefinition.ActionHandlerType == typeof(HealthCheckActionHandler))
            {
                return Result<ServerActionHandlerExecution>.CreateSuccess(HealthCheckActionHandlerExecution.Create());
            }

            if (actionDefinition.ActionHandlerType == typeof(EmailActionHandler))
            {
                return Result<ServerActionHandlerExecution>.CreateSuccess(EmailActionHandlerExecution.Create());
            }
            
            if (actionDefinition.ActionHandlerType == typeof(ManualActionHandler))
            {
                // A manual action gets a new interruption-creation execution and a new
                // wait-for-interruption execution, both from the step's factories.
                return Result<ServerActionHandlerExecution>.CreateSuccess(ManualActionHandlerExecution.Create(
                    dispatcherExecutionProps.StepExecutionProps.InterruptionCreationExecutionFactory.Create(),
                    dispatcherExecutionProps.StepExecutionProps.WaitForInterruptionExecutionFactory.Create())
                );
            }

            if (actionDefinition.ActionHandlerType == typeof(DeployReleaseActionHandler))
            {
                // A deploy-release action gets new executions for creating the child deployment
                // and for waiting on it.
                return Result<ServerActionHandlerExecution>.CreateSuccess(DeployReleaseActionHandlerExecution.Create(
                    new EventBasedCreateChildDeploymentExecution(),
                    new EventBasedWaitForChildDeploymentExecution()));
            }

            if (actionDefinition.ActionHandlerType == typeof(TriggerArgoCDSyncActionHandler))
            {
                return Result<ServerActionHandlerExecution>.CreateSuccess(EventBasedTriggerArgoCDSyncActionHandlerExecution.Create());
            }
            
            if (actionDefinition.ActionHandlerType == typeof(VerifyArgoCDApplicationHealthyActionHandler))
            {
                return Result<ServerActionHandlerExecution>.CreateSuccess(dispatcherExecutionProps.StepExecutionProps.VerifyArgoCDApplicationHealthyActionHandlerExecutionFactory.Create());
            }
            
            if (actionDefinition.ActionHandlerType == typeof(JiraServiceDeskActionHandler))
            {
                return Result<ServerActionHandlerExecution>.CreateSuccess(EventBasedJiraServiceDeskActionHandlerExecution.Create());
            }

            // The error message embeds the action's ActionType, so an unknown type such as X reads
            // "Action (X) is not currently supported…".
            return Result<ServerActionHandlerExecution>.CreateError(KnownExecutionError.Create(new NotSupportedException("Action (" + dispatcherExecutionProps.ActionCommand.Action.ActionType + ") is not currently supported with the Resilient Execution pipeline")));
        }
    }
}
