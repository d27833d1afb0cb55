/*
 * Base for Azure action definitions. Subclasses supply the action type, the handler type and the
 * display text. The base decides machine selection and leaves server-side placement unset as null.
 */
using System;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using CalvaDor.Extensibility.Extensions.Server.Orchestration.ServerTasks.Deploy;

namespace CalvaDor.Orchestration.Deploy.Azure
{
    public abstract class AzureActionDefinitionBase : IDeploymentActionDefinition
    {
        public abstract string ActionType { get; }
        /// <summary>
        /// Machines are required only when the step declares target roles. A step without roles
        /// runs with no machine.
        /// </summary>
        public MachineSelection GetMachineSelection(PlannedStep step, PlannedAction action)
        {
            return step.HasTargetRoles
                ? MachineSelection.Required
                : MachineSelection.None;
        }

        public abstract Type ActionHandlerType { get; }

        public virtual bool OverrideMachineForChildActions => false;

        public abstract string Name { get; }
        public abstract string Description { get; }
        public abstract bool IsUserFacing { get; }

        public bool? IsServerSide => null;
    }
}
