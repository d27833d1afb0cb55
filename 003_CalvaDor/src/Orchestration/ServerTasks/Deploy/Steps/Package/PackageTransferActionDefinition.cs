/*
 * Registers the package transfer step, which sends a package to a target from a feed. It runs on
 * all matching machines, is shown to users, leaves the server-side choice unset and uses
 * PackageTransferActionHandler. Its ActionType, Name and Description are virtual for subclasses.
 */
using System;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Projects;
using Octopus.Core.Orchestration;
using Octopus.Core.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Package
{
    public class PackageTransferActionDefinition : IDeploymentActionDefinition
    {
        public virtual string ActionType => SpecialVariables.Action.Package.TransferPackageActionTypeName;
        public MachineSelection GetMachineSelection(PlannedStep step, PlannedAction action)
        {
            return MachineSelection.AllMatchingMachines;
        }

        public Type ActionHandlerType => typeof(PackageTransferActionHandler);
        public bool OverrideMachineForChildActions => false;
        
        public virtual string Name => "Transfer a Package";
        public virtual string Description => "Transfer a package to a target via an external or built-in feed.";
        public bool IsUserFacing => true;
        public bool? IsServerSide => null;
    }
}
