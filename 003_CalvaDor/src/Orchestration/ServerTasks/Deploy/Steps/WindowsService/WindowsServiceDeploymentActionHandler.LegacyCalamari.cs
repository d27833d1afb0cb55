/*
 * Defines the Windows Service deployment handler: a package deployment that adds the Windows
 * Server category and limits which Calamari platforms its command may run on.
 */
using System.Collections.Generic;
using System.Linq;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Package;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.WindowsService
{
    public class WindowsServiceDeploymentActionHandler : BasePackageDeploymentActionHandler
    {
        public override string Id => SpecialVariables.Action.WindowsService.ActionTypeName;

        public override string Name => "Deploy a Windows Service";
        public override string Description => "Deploy the contents of a package and configure a Windows Service.";

        /// <summary>
        /// This list replaces the base categories rather than adding to them. That is why
        /// BuiltInStep and Package are listed again here alongside WindowsServer.
        /// </summary>
        public override ActionHandlerCategory[] Categories => new[]
                                                                     {
                                                                         ActionHandlerCategory.BuiltInStep,
                                                                         ActionHandlerCategory.Package,
                                                                         ActionHandlerCategories.WindowsServer,
                                                                     };

        protected override ILegacyCalamariCloudCommandBuilder HandlePlatformRestrictions(ILegacyCalamariCloudCommandBuilder builder, bool defaultWindowsCalamariToNetCore)
        {
            // netfx is always allowed. When the context defaults Windows Calamari to .NET Core,
            // win-x64 is added too, so the constraint becomes [netfx, win-x64] instead of [netfx].
            var platforms = new List<string> { "netfx" };
            if (defaultWindowsCalamariToNetCore)
            {
                platforms.Add("win-x64");
            }

            return builder.WithPlatformConstraint(new CalamariRestrictToPlatformConstraint(platforms.ToArray()));
        }
    }
}
