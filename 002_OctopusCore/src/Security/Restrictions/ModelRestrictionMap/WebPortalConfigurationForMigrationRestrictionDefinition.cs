/*
 * Configures the restriction for the migration-time web portal configuration system document,
 * keyed by string, using the builder's system-runner-only rule.
 */
using Octopus.Core.WebPortal;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class WebPortalConfigurationForMigrationRestrictionDefinition : SystemDocumentRestrictionDefinition<WebPortalConfigurationDatabaseInitializer.WebPortalConfigurationForMigration, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<WebPortalConfigurationDatabaseInitializer.WebPortalConfigurationForMigration, string> restrictionBuilder)
        {
            // The builder's completion value is returned directly as the configured result.
            return restrictionBuilder.SystemRunnerOnly();
        }
    }
}
