/*
 * Guards system-level connection agent registrations. ConfigureServer is required to view, create
 * or delete them, while editing an existing registration is reserved for the system alone.
 */
namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    using Octopus.Core.Model.Orca;
        using Octopus.Core.Resources;

    public class
        ConnectionAgentRegistrationRestrictionDefinition : SystemDocumentRestrictionDefinition<
            ConnectionAgentRegistration, ConnectionAgentRegistrationId>
    {
        protected override IConfigurationComplete
            ConfigureRestriction(
                ISystemRestrictionBuilder<ConnectionAgentRegistration, ConnectionAgentRegistrationId>
                    restrictionBuilder)
        {
            return restrictionBuilder.AddConventionalRestriction(
                conventions => conventions.View(Permission.ConfigureServer).OnlySystemCanEdit()
                    .Create(Permission.ConfigureServer).Delete(Permission.ConfigureServer)
            );
        }
    }
}
