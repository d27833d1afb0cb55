/*
 * Defines the NGINX deployment step. It reuses the package-deployment command from its base class
 * and only adds a platform constraint.
 */
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Package;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Nginx
{
    public class NginxDeploymentActionHandler : BasePackageDeploymentActionHandler
    {
        public override string Id { get; } = SpecialVariables.Action.Nginx.ActionTypeName;

        public override string Name => "Deploy to NGINX";

        public override string Description => "Deploy the contents of a package and configure NGINX";

        protected override ICalamariCommandBuilder HandlePlatformRestrictions(ICalamariCommandBuilder builder)
        {
            // Excludes the single listed runtime identifier from the platforms this Calamari
            // command may be sent to.
            return builder.WithPlatformConstraint(new CalamariExcludePlatformsConstraint(
                [
                    "win-x64"
                ]));
        }
    }
}
