/*
 * Action handler for the VHD deployment step. It reuses the package deployment base and adds only
 * its id, display name and description.
 */
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Package;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Vhd;

public class VhdDeploymentActionHandler : BasePackageDeploymentActionHandler
{
    public override string Id => SpecialVariables.Action.Vhd.ActionTypeName;
    public override string Name => "Deploy a VHD";
    public override string Description => "Deploy a VHD from a package and add it to a Hyper-V virtual machine.";

    /// <summary>
    /// Returns the builder unchanged, so this step adds no platform constraint to the Calamari
    /// command.
    /// </summary>
    protected override ICalamariCommandBuilder HandlePlatformRestrictions(ICalamariCommandBuilder builder)
    {
        return builder;
    }
}
