/*
 * Defines the Windows Service deployment step on top of the base package deployment handler. It
 * lists itself under the built-in, package and Windows server categories. Its override pins the
 * command it builds to the win-x64 platform.
 */
using Octopus.Core.Infrastructure;
using Octopus.Core.Model.Projects;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using CalvaDor.Orchestration.Logging;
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
        /// A new array is allocated on every read, so a caller that changes the returned array does
        /// not affect later reads.
        /// </summary>
        public override ActionHandlerCategory[] Categories => new[]
        {
            ActionHandlerCategory.BuiltInStep,
            ActionHandlerCategory.Package,
            ActionHandlerCategories.WindowsServer
        };

        /// <summary>
        /// Overrides the base hook by adding a platform constraint named "win-x64" to the builder
        /// and returning the resulting builder chain.
        /// </summary>
        protected override ICalamariCommandBuilder HandlePlatformRestrictions(ICalamariCommandBuilder builder)
        {
            return builder
                .WithPlatformConstraint(
                    new CalamariRestrictToPlatformConstraint("win-x64")
                );
        }
    }
}
