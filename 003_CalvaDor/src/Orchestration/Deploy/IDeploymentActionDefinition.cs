/*
 * Describes one deployment action type: its handler type, display details, whether it overrides
 * child machines, where it runs, and machine selection per step and action.
 */
using System;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;

namespace CalvaDor.Orchestration.Deploy
{
    public interface IDeploymentActionDefinition
    {
        string ActionType { get; }
        MachineSelection GetMachineSelection(PlannedStep step, PlannedAction action);
        Type ActionHandlerType { get; }
        bool OverrideMachineForChildActions { get; }
        string Name { get; }
        string Description { get; }
        bool IsUserFacing { get; }
        bool? IsServerSide { get; }
    }
}
