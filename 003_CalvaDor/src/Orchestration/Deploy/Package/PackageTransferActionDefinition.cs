/*
 * Describes the user-facing 'Transfer a package' action and maps the transfer action type name to
 * PackageTransferActionHandler. It selects machines by role and name whatever the step or action,
 * and leaves IsServerSide null. ActionType, Name and Description stay virtual for subclasses.
 */
using System;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.Deploy.Package
{
    public class PackageTransferActionDefinition : IDeploymentActionDefinition
    {
        public virtual string ActionType => SpecialVariables.Action.Package.TransferPackageActionTypeName;

        public MachineSelection GetMachineSelection(PlannedStep step, PlannedAction action)
        {
            return MachineSelection.FilteredByRolesAndNames;
        }

        public Type ActionHandlerType => typeof(PackageTransferActionHandler);

        public bool OverrideMachineForChildActions => false;

        public virtual string Name => "Transfer a package";

        public virtual string Description => "Transfer a package to a target via an external or built-in feed.";

        public bool IsUserFacing => true;

        public bool? IsServerSide => null;
    }
}
