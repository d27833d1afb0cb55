/*
 * Describes the user-facing 'Deploy a package' action, which maps the package action type name to
 * PackageActionHandler and picks target machines by role and name. ActionType, Name and
 * Description are virtual, so a subclass can re-label the same handler. IsServerSide is left null,
 * not true or false.
 */
using System;
using CalvaDor.Orchestration.Deploy.Package;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.Deploy.Package
{
    public class PackageDeploymentActionDefinition : IDeploymentActionDefinition
    {
        public virtual string ActionType => SpecialVariables.Action.Package.ActionTypeName;

        public MachineSelection GetMachineSelection(PlannedStep step, PlannedAction action)
        {
            return MachineSelection.FilteredByRolesAndNames;
        }

        public Type ActionHandlerType => typeof(PackageActionHandler);

        public bool OverrideMachineForChildActions => false;

        public virtual string Name => "Deploy a package";

        public virtual string Description => "Deploy the contents of a package to one or more deployment targets.";

        public bool IsUserFacing => true;
        public bool? IsServerSide => null;
    }
}
