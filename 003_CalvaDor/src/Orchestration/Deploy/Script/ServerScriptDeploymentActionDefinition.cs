/*
 * Describes the internal 'Run a Script on Server' action. It shares the Script action type name
 * but is handled by ServerScriptActionHandler, is marked server-side and not user-facing, and sets
 * OverrideMachineForChildActions to true.
 */
using System;
using CalvaDor.Orchestration.Deploy.Script;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.Deploy.Script
{
    public class ServerScriptDeploymentActionDefinition : IDeploymentActionDefinition
    {
        public string ActionType => SpecialVariables.Action.Script.ActionTypeName;

        public MachineSelection GetMachineSelection(PlannedStep step, PlannedAction action)
        {
            // Steps with target roles filter by role and name; a step without roles gets
            // AllWithTargetRole instead.
            if (step.HasTargetRoles)
                return MachineSelection.FilteredByRolesAndNames;
            
            return MachineSelection.AllWithTargetRole;
        }

        public Type ActionHandlerType => typeof(ServerScriptActionHandler);
        public bool OverrideMachineForChildActions => true;

        public string Name => "Run a Script on Server";

        public string Description => "Runs a PowerShell, C#, Bash or F# script on Server.";

        public bool IsUserFacing => false;
        public bool? IsServerSide => true;
    }
}
