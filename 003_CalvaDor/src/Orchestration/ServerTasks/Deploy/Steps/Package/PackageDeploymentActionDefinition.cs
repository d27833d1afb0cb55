/*
 * Registers the generic package deployment step, running on all matching machines with
 * StepOnlyRunsOnNewPipeline as handler type. ActionType, Name and Description are virtual so
 * subclasses such as the NGINX definition can rename the step. The handler type and the other
 * settings stay fixed.
 */
using System;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Projects;
using Octopus.Core.Orchestration;
using Octopus.Core.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Package
{
    public class PackageDeploymentActionDefinition : IDeploymentActionDefinition
    {
        public virtual string ActionType => SpecialVariables.Action.Package.ActionTypeName;
        public MachineSelection GetMachineSelection(PlannedStep step, PlannedAction action)
        {
            return MachineSelection.AllMatchingMachines;
        }

        public Type ActionHandlerType => typeof(StepOnlyRunsOnNewPipeline);
        public bool OverrideMachineForChildActions => false;
        public virtual string Name => "Deploy a Package";
        public virtual string Description => "Deploy the contents of a package to one or more deployment targets.";
        public bool IsUserFacing => true;
        public bool? IsServerSide => null;
    }
}
