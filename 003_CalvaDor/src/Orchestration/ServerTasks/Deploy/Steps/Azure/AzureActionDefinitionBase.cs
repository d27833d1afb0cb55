/*
 * Abstract base for Azure action definitions. Derived types supply the action type, handler type,
 * name, description and user visibility. The base fixes how targets are picked and leaves
 * server-side placement unset.
 */
using Octopus.Core.Model;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Projects;
using Octopus.Core.Orchestration;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Azure
{
    public abstract class AzureActionDefinitionBase : IDeploymentActionDefinition
    {
        public abstract string ActionType { get; }

        /// <summary>
        /// A step with target roles runs on the specific targets that match those roles. A step
        /// without roles falls back to InTenantedStep selection, and the action argument plays no
        /// part.
        /// </summary>
        public MachineSelection GetMachineSelection(PlannedStep step, PlannedAction action)
        {
            if (!step.HasTargetRoles)
                return MachineSelection.InTenantedStep;
            return MachineSelection.SpecificTargets;
        }

        public abstract System.Type ActionHandlerType { get; }

        public virtual bool OverrideMachineForChildActions => false;

        public abstract string Name { get; }

        public abstract string Description { get; }

        public abstract bool IsUserFacing { get; }

        public bool? IsServerSide => null;
    }
}
