/*
 * Defines an action type with a null ActionType that selects no machines and sends execution to
 * ObsoleteActionHandler. It stays user-facing and leaves IsServerSide unset as null.
 */
using System;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;

namespace CalvaDor.Orchestration.Deploy
{
    public class ObsoleteActionDefinition : IDeploymentActionDefinition
    {
        public Type ActionHandlerType => typeof(ObsoleteActionHandler);
        public string ActionType => null;
        public MachineSelection GetMachineSelection(PlannedStep step, PlannedAction action)
        {
            return MachineSelection.None;
        }

        public bool OverrideMachineForChildActions => false;
        public string Name => "Obsolote action";
        public string Description => "Obsolote action.";
        public bool IsUserFacing => true;
        public bool? IsServerSide => null;
    }
}
