/*
 * Describes one deployment action type: its identifier and handler Type, display text for users,
 * categories and features, and how machines are selected for a planned step and action.
 */
using System;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Model.Machines;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;

namespace Octopus.Core.Orchestration;

public interface IDeploymentActionDefinition
{
    string ActionType { get; }
    public Type ActionHandlerType { get; }
    bool OverrideMachineForChildActions { get; }
    string Name { get; }
    string Description { get; }
    string Keywords { get; }
    bool IsUserFacing { get; }
    ActionHandlerCategory[] Categories { get; }
    MachineSelection GetMachineSelection(PlannedStep step, PlannedAction action);
    System.Collections.Generic.IEnumerable<string> Features { get; }
}
