/*
 * Describes the user-facing, non-server-side script step. Its machines always come from the step's
 * target roles, child actions keep their own machine, and its handler type is
 * StepOnlyRunsOnNewPipeline. It shares its action type with
 * ServerScriptDeploymentActionDefinition, which differs only in these settings and its name.
 */
using System;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Projects;
using Octopus.Core.Orchestration;
using Octopus.Core.Variables;
using Octopus.Shared.Services;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Script
{
    public class ScriptDeploymentActionDefinition : IDeploymentActionDefinition
    {
        public string ActionType => SpecialVariables.Action.Script.ActionTypeName;

        public MachineSelection GetMachineSelection(PlannedStep step, PlannedAction action)
        {
            return MachineSelection.CalculateFromTargetRoles;
        }

        public Type ActionHandlerType => typeof(StepOnlyRunsOnNewPipeline);

        public bool OverrideMachineForChildActions => false;

        public string Name => "Run a Script";

        public string Description => "Runs a PowerShell, C#, Bash or F# script.";

        public bool IsUserFacing => true;

        public bool? IsServerSide => false;
    }
}
