/*
 * Deploy-to-IIS step built on the shared package deployment handler. It overrides only the
 * identity, texts and categories, and adds a platform restriction to the command.
 */
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Package;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Iis
{
    public class IisDeploymentActionHandler : BasePackageDeploymentActionHandler
    {
        public override string Id => SpecialVariables.Action.Iis.ActionTypeName;
        public override string Name => "Deploy to IIS";
        public override string Description => "Deploy the contents of a package to a Website, a Web Application or a Virtual Directory.";

        public override ActionHandlerCategory[] Categories => new[]
        {
            ActionHandlerCategory.BuiltInStep,
            ActionHandlerCategory.Package,
            ActionHandlerCategories.WindowsServer,
            ActionHandlerCategory.Featured,
        };

        /// <summary>
        /// Adds a win-x64 constraint to the builder it receives and returns the result, which
        /// limits the command to 64-bit Windows machines.
        /// </summary>
        protected override ICalamariCommandBuilder HandlePlatformRestrictions(ICalamariCommandBuilder builder)
        {
            return builder.WithPlatformConstraint(new CalamariRestrictToPlatformConstraint(new[] { "win-x64" }));
        }
    }
}
