/*
 * Describes the server-side health-wait action. Its ActionType constant is the one the step
 * injector assigns to planned health-wait actions, and it binds that type to
 * VerifyArgoCDApplicationHealthyActionHandler. The action is hidden from users and selects all
 * machines in the target roles.
 */
using System;
using System.Collections.Generic;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Orchestration;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using Octopus.Core.Model.Machines;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.ArgoCD;

public class VerifyArgoCDApplicationHealthyDefinition : IDeploymentActionDefinition
{
    public const string ActionType = "Octopus.VerifyArgoCDApplicationHealthy";
    /// <summary>
    /// Matches the literal that the step injector passes to GetActionName for the health-wait
    /// action.
    /// </summary>
    public const string Name = "Waiting for Argo CD applications to become healthy";
    
    string IDeploymentActionDefinition.ActionType => ActionType;
    public Type ActionHandlerType => typeof(VerifyArgoCDApplicationHealthyActionHandler);
    public bool OverrideMachineForChildActions => true;
    string IDeploymentActionDefinition.Name => Name;
    public string Description => "Wait for Argo CD application to become healthy";
    public string? Keywords => null;
    public bool IsUserFacing => false;
    public ActionHandlerCategory[] Categories => [];
    public IEnumerable<string>? Features => null;

    public MachineSelection GetMachineSelection(PlannedStep step, PlannedAction action)
    {
        return MachineSelection.AllInTargetRoles;
    }
}
