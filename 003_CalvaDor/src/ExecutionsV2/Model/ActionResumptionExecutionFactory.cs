/*
 * Chooses how a planned action should be resumed, based on its handler. It asks the deployment
 * action registry for the action's definition and compares the handler type against three known
 * handlers. A match builds that handler's resumption execution from the guidance execution id,
 * ordinal index, step id and action id. Any other handler yields a NoResumeExecution that carries
 * only the guidance execution id.
 */
using Octopus.Core.ExecutionsV2.Planning;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.ExecutionsV2.Model.Executions.ArgoCD;
using CalvaDor.ExecutionsV2.Model.Executions.Ids;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.ArgoCD;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Manual;

namespace CalvaDor.ExecutionsV2.Model;

/// <summary>
/// A factory for creating <see cref="ActionResumptionExecution"/> instances.
/// </summary>
public class ActionResumptionExecutionFactory : IActionResumptionExecutionFactory
{
    readonly IDeploymentActionRegistry deploymentActionRegistry;

    public ActionResumptionExecutionFactory(IDeploymentActionRegistry deploymentActionRegistry)
    {
        this.deploymentActionRegistry = deploymentActionRegistry;
    }

    public ActionResumptionExecution Create(GuidanceExecutionId guidanceExecutionId,
        int ordinalIndex,
        PlannedStep step,
        PlannedAction action)
    {
        var actionHandlerType = deploymentActionRegistry.GetDefinition(action)
            .ActionHandlerType;
        
        // The check is exact type equality, so a subclass of one of these handlers falls through
        // to the no-resume result.
        if (actionHandlerType == typeof(ManualActionHandler))
        {
            return ManualActionHandlerResumptionExecution.Create(guidanceExecutionId, ordinalIndex, step.StepId, action.ActionId);
        }
        
        if (actionHandlerType == typeof(VerifyArgoCDApplicationHealthyActionHandler))
        {
            return VerifyArgoCDApplicationHealthyActionHandlerResumptionExecution.Create(guidanceExecutionId, ordinalIndex, step.StepId, action.ActionId);
        }
        
        if (actionHandlerType == typeof(WaitForArgoCDPullRequestsMergedActionHandler))
        {
            return WaitForArgoCDPullRequestsMergedActionHandlerResumptionExecution.Create(guidanceExecutionId, ordinalIndex, step.StepId, action.ActionId);
        }

        // This is the fallback for every other handler type; the ordinal index, step and action
        // are dropped here.
        return new NoResumeExecution(guidanceExecutionId);
    }
}
