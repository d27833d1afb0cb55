/*
 * Declares the package step that deploys a package and configures a Windows Service. It is listed
 * under the built-in, package and Windows server categories, and restricts the Calamari platforms
 * allowed to run it.
 */
using System.Collections.Generic;
using Octopus.Variables.Special;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Package;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.WindowsService;

public class WindowsServiceDeploymentActionHandler : BasePackageDeploymentActionHandler
{
    public override string Id => SpecialVariables.Action.WindowsService.ActionTypeName;
    public override string Name => "Deploy a Windows Service";
    public override string Description => "Deploy the contents of a package and configure a Windows Service.";
    public override ActionHandlerCategory[] Categories => new[] {ActionHandlerCategory.BuiltInStep, ActionHandlerCategory.Package, ActionHandlerCategories.WindowsServer};

    /// <summary>
    /// "netfx" is always allowed, and "win-x64" is added only when defaultWindowsCalamariToNetCore
    /// is true. Example: false gives ["netfx"], and true gives ["netfx", "win-x64"].
    /// </summary>
    protected override ICalamariCommandBuilder HandlePlatformRestrictions(ICalamariCommandBuilder builder, bool defaultWindowsCalamariToNetCore)
    {
        var platformConstraints = new List<string>
        {
            "netfx"
        };
        if (defaultWindowsCalamariToNetCore)
        {
            platformConstraints.Add("win-x64");
        }

        // Both platforms go into a single CalamariRestrictToPlatformConstraint added to the
        // builder chain.
        return builder
            .WithPlatformConstraint(new CalamariRestrictToPlatformConstraint(platformConstraints.ToArray()));
    }
}
