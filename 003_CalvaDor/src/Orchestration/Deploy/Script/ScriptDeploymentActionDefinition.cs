/*
 * Describes the user-facing 'Run a Script' action backed by ScriptActionHandler, which selects
 * targets by role and name and is not server-side. ServerScriptDeploymentActionDefinition reuses
 * the same Script action type name but maps it to ServerScriptActionHandler.
 */
using System;
using CalvaDor.Orchestration.Deploy.Script;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.Deploy.Script
{
    public class ScriptDeploymentActionDefinition : IDeploymentActionDefinition
    {
        public string ActionType => SpecialVariables.Action.Script.ActionTypeName;

        public MachineSelection GetMachineSelection(PlannedStep step, PlannedAction action)
        {
            return MachineSelection.FilteredByRolesAndNames;
        }

        public Type ActionHandlerType => typeof(ScriptActionHandler);

        public bool OverrideMachineForChildActions => false;

        public string Name => "Run a Script";

        public string Description => "Runs a PowerShell, C#, Bash or F# script.";

        public bool IsUserFacing => true;
        public bool? IsServerSide => false;
    }
}
