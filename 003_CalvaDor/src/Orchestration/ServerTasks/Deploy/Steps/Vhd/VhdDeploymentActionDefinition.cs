/*
 * Reuses the package deployment definition and overrides only the VHD action type, name and
 * description. Every other setting is inherited from the package base.
 */
using System;
using Octopus.Core.Orchestration;
using Octopus.Core.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Vhd
{
    public class VhdDeploymentActionDefinition : Package.PackageDeploymentActionDefinition
    {
        public override string ActionType => SpecialVariables.Action.Vhd.ActionTypeName;
        public override string Name => "Deploy a VHD";
        public override string Description => "Deploy a VHD from a package and add it to a Hyper-V virtual machine.";
    }
}
