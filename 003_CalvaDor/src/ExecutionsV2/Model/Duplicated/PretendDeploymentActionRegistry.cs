/*
 * Maps a planned action's ActionType to a deployment action definition. Eight exact,
 * case-sensitive type strings get their specific definition. Any other type, a null type or a null
 * action gets a placeholder definition instead. Each call creates a new instance. The placeholder
 * reports empty text, no categories and StepOnlyRunsOnNewPipeline as its handler type, and selects
 * machines only when the step has target roles.
 */
using System;
using System.Collections.Generic;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Model.Machines;
using Octopus.Core.Orchestration;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.ArgoCD;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.DeployRelease;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Email;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.HealthCheck;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Jira;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Manual;

namespace CalvaDor.ExecutionsV2.Model.Duplicated;

public class PretendDeploymentActionRegistry : IDeploymentActionRegistry
{
    /// <summary>
    /// A null action makes action?.ActionType null, which matches none of the string arms and falls
    /// to the default.
    /// </summary>
    public IDeploymentActionDefinition GetDefinition(PlannedAction action)
        => action?.ActionType switch
        {
            "Octopus.HealthCheck" => new HealthCheckDeploymentActionDefinition(),
            "Octopus.Email" => new EmailDeploymentActionDefinition(),
            "Octopus.Manual" => new ManualDeploymentActionDefinition(),
            "Octopus.DeployRelease" => new DeployReleaseActionDefinition(),
            "Octopus.JiraIntegration.ServiceDeskAction" => new JiraServiceDeskDeploymentActionDefinition(),
            "Octopus.TriggerArgoCDSync" => new TriggerArgoCDSyncActionDefinition(),
            "Octopus.VerifyArgoCDApplicationHealthy" => new VerifyArgoCDApplicationHealthyDefinition(),
            "Octopus.WaitForArgoCDPullRequestsMerged" => new WaitFoArgoCDPullRequestsMergedActionDefinition(),
            _ => new PretendDeploymentActionDefinitionAdapterForScriptActionHandler()
        };
    
    
    /// <summary>
    /// Fallback definition returned for every unlisted action type.
    /// </summary>
    class PretendDeploymentActionDefinitionAdapterForScriptActionHandler : IDeploymentActionDefinition
    {
        public string ActionType { get; } = string.Empty;

        public Type ActionHandlerType { get; } = typeof(StepOnlyRunsOnNewPipeline);
        public string Name { get; } = string.Empty;
        public string Description { get; } = string.Empty;
        public string Keywords { get; } = string.Empty;
        public ActionHandlerCategory[] Categories { get; } = [];
        
        
        public MachineSelection GetMachineSelection(PlannedStep step, PlannedAction action)
        {
            // A step without target roles selects no machines; a step with roles selects all
            // machines in those roles.
            return !step.HasTargetRoles ? MachineSelection.None : MachineSelection.AllInTargetRoles;
        }
        
        /// <summary>
        /// These getter-only properties are never assigned, so they read as false, false and null.
        /// </summary>
        public bool OverrideMachineForChildActions { get; }
        public bool IsUserFacing { get; }
        public IEnumerable<string> Features { get; }
    }
}
