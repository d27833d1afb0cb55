/*
 * Only system runners may act on the WebPortalConfigurationForMigration documents used by
 * WebPortalConfigurationDatabaseInitializer; this is the single restriction registered for the
 * type.
 */
using CalvaDor.Web.Infrastructure.Security;
using Octopus.Core.WebPortal;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    public class WebPortalConfigurationForMigrationRestriction : DocumentRestrictions<WebPortalConfigurationDatabaseInitializer.WebPortalConfigurationForMigration>
    {
        public WebPortalConfigurationForMigrationRestriction()
        {
            Add<SystemRunnersOnlyRestriction<WebPortalConfigurationDatabaseInitializer.WebPortalConfigurationForMigration>>();
        }
    }
}
