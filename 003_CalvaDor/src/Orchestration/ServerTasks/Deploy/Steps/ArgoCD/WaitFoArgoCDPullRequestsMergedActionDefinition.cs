/*
 * Describes a server action that waits for created pull requests to be merged. It names
 * WaitForArgoCDPullRequestsMergedActionHandler as its handler, is hidden from users, has no
 * categories, and selects no machines for any step or action.
 */
using System;
using System.Collections.Generic;
using Octopus.Core.Model.Machines;
using Octopus.Core.Orchestration;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.ArgoCD;

public class WaitFoArgoCDPullRequestsMergedActionDefinition : IDeploymentActionDefinition
{
    public const string ActionType = "Octopus.WaitForArgoCDPullRequestsMerged";
    public const string Name = "Waiting for pull requests to be merged";
    /// <summary>
    /// The explicit interface member returns the public constant, so the same value is readable
    /// from the type without an instance.
    /// </summary>
    string IDeploymentActionDefinition.ActionType => ActionType;
    public Type ActionHandlerType => typeof(WaitForArgoCDPullRequestsMergedActionHandler);
    public bool OverrideMachineForChildActions => true;
    string IDeploymentActionDefinition.Name => Name;
    public string Description => "Verify that all Pull Requests created have been merged successfully";
    /// <summary>
    /// Keywords and Features return null rather than empty values.
    /// </summary>
    public string Keywords => null;
    public bool IsUserFacing => false;
    public ActionHandlerCategory[] Categories => [];
    public IEnumerable<string> Features => null;
    /// <summary>
    /// Returns MachineSelection.None whatever step and action are passed.
    /// </summary>
    public MachineSelection GetMachineSelection(Core.ExecutionsV2.Planning.PlannedStep step, Core.ExecutionsV2.Planning.PlannedAction action) => MachineSelection.None;
}
