/*
 * Declares the package step that deploys a VHD from a package and adds it to a Hyper-V virtual
 * machine, keyed by the VHD action type name.
 */
using Octopus.Variables.Special;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Package;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Vhd;

public class VhdDeploymentActionHandler : BasePackageDeploymentActionHandler
{
    public override string Id => SpecialVariables.Action.Vhd.ActionTypeName;
    public override string Name => "Deploy a VHD";
    public override string Description => "Deploy a VHD from a package and add it to a Hyper-V virtual machine.";

    /// <summary>
    /// Returns the builder unchanged, adding no platform constraint whatever
    /// defaultWindowsCalamariToNetCore is.
    /// </summary>
    protected override ICalamariCommandBuilder HandlePlatformRestrictions(ICalamariCommandBuilder builder, bool defaultWindowsCalamariToNetCore) => builder;
}
