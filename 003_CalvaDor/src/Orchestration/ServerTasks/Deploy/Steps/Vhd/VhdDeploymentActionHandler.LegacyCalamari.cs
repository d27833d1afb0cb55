/*
 * Defines the VHD deployment handler as a package deployment with its own id, name and
 * description. Its platform hook returns the builder unchanged, so it adds no platform constraint
 * and ignores the .NET Core flag.
 */
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Package;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Vhd
{
    public class VhdDeploymentActionHandler : BasePackageDeploymentActionHandler
    {
        public override string Id => SpecialVariables.Action.Vhd.ActionTypeName;
        
        public override string Name => "Deploy a VHD";
        public override string Description => "Deploy a VHD from a package and add it to a Hyper-V virtual machine.";

        protected override ILegacyCalamariCloudCommandBuilder HandlePlatformRestrictions(ILegacyCalamariCloudCommandBuilder builder, bool defaultWindowsCalamariToNetCore)
        {
            return builder;
        }
    }
}
