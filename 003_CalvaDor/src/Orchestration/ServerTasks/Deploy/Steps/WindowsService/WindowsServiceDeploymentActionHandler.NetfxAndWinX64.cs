/*
 * Action handler for the Windows Service deployment step, built on the package deployment base.
 * Beyond its id, name and description, it lists three categories and restricts the Calamari
 * command to two platforms.
 */
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Package;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using ActionTypeNames = Octopus.Variables.Special.SpecialVariables.Action.WindowsService;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.WindowsService;

public class WindowsServiceDeploymentActionHandler : BasePackageDeploymentActionHandler
{
    public override string Id => ActionTypeNames.ActionTypeName;
    public override string Name => "Deploy a Windows Service";
    public override string Description => "Deploy the contents of a package and configure a Windows Service.";

    /// <summary>
    /// Builds a new array on every read, so a caller that changes the returned array does not
    /// affect later reads.
    /// </summary>
    public override ActionHandlerCategory[] Categories => new[]
    {
        ActionHandlerCategory.BuiltInStep,
        ActionHandlerCategory.Package,
        ActionHandlerCategories.WindowsServer,
    };

    protected override ICalamariCommandBuilder HandlePlatformRestrictions(ICalamariCommandBuilder builder)
    {
        var platformConstraints = new List<string>()
        {
            "netfx",
            "win-x64"
        };

        // The two names, netfx and win-x64, are passed to the constraint as one array.
        return builder.WithPlatformConstraint(new CalamariRestrictToPlatformConstraint(platformConstraints.ToArray()));
    }
}
