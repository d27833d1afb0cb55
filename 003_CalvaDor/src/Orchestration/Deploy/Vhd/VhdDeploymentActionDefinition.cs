/*
 * Describes the VHD deployment step as a package deployment definition whose action type comes
 * from the special variables, with a fixed display name and description text.
 */
using CalvaDor.Orchestration.Deploy.Package;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.Deploy.Vhd
{
    public class VhdDeploymentActionDefinition : PackageDeploymentActionDefinition
    {
        public override string ActionType
        {
            get { return SpecialVariables.Action.Vhd.ActionTypeName; }
        }

        public override string Name
        {
            get { return "Deploy a VHD"; }
        }

        public override string Description
        {
            get { return "Deploy a VHD from a package and add it to a Hyper-V virtual machine."; }
        }
    }
}
