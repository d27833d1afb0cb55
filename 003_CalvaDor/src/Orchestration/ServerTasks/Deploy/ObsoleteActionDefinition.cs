/*
 * Describes a placeholder action whose handler is ObsoleteActionHandler. It has no action type
 * string, keywords or features, is user-facing, sits in the built-in step and Other categories,
 * and selects no machines.
 */
using System;
using System.Collections.Generic;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Model.Machines;
using Octopus.Core.Orchestration;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;

namespace CalvaDor.Orchestration.ServerTasks.Deploy;

public class ObsoleteActionDefinition : IDeploymentActionDefinition
{
    public Type ActionHandlerType => typeof(ObsoleteActionHandler);
    public string ActionType => null;
    public bool OverrideMachineForChildActions => false;
    public string Name => "Obsolete action";
    public string Description => "Obsolete action.";
    public string Keywords => null;
    public bool IsUserFacing => true;
    public ActionHandlerCategory[] Categories =>new []
    {
        ActionHandlerCategory.BuiltInStep,
        ActionHandlerCategory.Other,
    };
    public IEnumerable<string> Features  => null;

    /// <summary>
    /// Returns MachineSelection.None for every step and action, whatever is passed in.
    /// </summary>
    public MachineSelection GetMachineSelection(PlannedStep step, PlannedAction action)
    {
        return MachineSelection.None;
    }
}
