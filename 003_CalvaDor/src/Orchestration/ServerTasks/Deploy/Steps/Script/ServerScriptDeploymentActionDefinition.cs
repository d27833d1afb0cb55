/*
 * Describes the server-side variant of the script step, which uses the same action type but is
 * hidden from users and overrides the machine for child actions.
 */
using System;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Projects;
using Octopus.Core.Orchestration;
using Octopus.Core.Variables;
using Octopus.Shared.Services;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Script
{
    public class ServerScriptDeploymentActionDefinition : IDeploymentActionDefinition
    {
        public string ActionType => SpecialVariables.Action.Script.ActionTypeName;

        public MachineSelection GetMachineSelection(PlannedStep step, PlannedAction action)
        {
            // Steps with target roles still choose machines from those roles. Steps without target
            // roles fall back to the machine selection defined in instance settings.
            if (step.HasTargetRoles)
                return MachineSelection.CalculateFromTargetRoles;

            return MachineSelection.DefinedInInstanceSettings;
        }

        public Type ActionHandlerType => typeof(StepOnlyRunsOnNewPipeline);

        public bool OverrideMachineForChildActions => true;

        public string Name => "Run a Script on Server";

        public string Description => "Runs a PowerShell, C#, Bash or F# script on Server.";

        public bool IsUserFacing => false;

        public bool? IsServerSide => true;
    }
}
