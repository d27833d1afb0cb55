/*
 * Describes the server-side action that triggers Argo CD syncs. Its ActionType constant is the one
 * the step injector assigns to planned sync actions, and it binds that type to
 * TriggerArgoCDSyncActionHandler. The action is hidden from users and selects all machines in the
 * target roles.
 */
using Octopus.Core.Model.Machines;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Orchestration;
using System;
using System.Collections.Generic;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.ArgoCD;

public class TriggerArgoCDSyncActionDefinition : IDeploymentActionDefinition
{
    public const string ActionType = "Octopus.TriggerArgoCDSync";
    /// <summary>
    /// Matches the literal that the step injector passes to GetActionName for the sync action.
    /// </summary>
    public const string Name = "Triggering Argo CD application syncs";
    
    string IDeploymentActionDefinition.ActionType => ActionType;
    public Type ActionHandlerType => typeof(TriggerArgoCDSyncActionHandler);
    public bool OverrideMachineForChildActions => true;
    string IDeploymentActionDefinition.Name => Name;
    public string Description => "Trigger an Argo CD application sync for all updated applications.";
    public string? Keywords => null;
    public bool IsUserFacing => false;
    public ActionHandlerCategory[] Categories => [];
    public IEnumerable<string>? Features => null;

    public MachineSelection GetMachineSelection(PlannedStep step, PlannedAction action)
    {
        return MachineSelection.AllInTargetRoles;
    }
}
