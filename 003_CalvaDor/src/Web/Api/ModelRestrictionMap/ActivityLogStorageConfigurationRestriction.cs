/*
 * Limits the activity log storage configuration document with a single
 * SystemAdministratorsOnlyRestriction and no scoped permissions.
 */
using Octopus.Core.Model.Logging;
using CalvaDor.Web.Infrastructure.Security;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    public class ActivityLogStorageConfigurationRestriction : DocumentRestrictions<ActivityLogStorageConfiguration>
    {
        public ActivityLogStorageConfigurationRestriction()
        {
            Add<SystemAdministratorsOnlyRestriction<ActivityLogStorageConfiguration>>();
        }
    }
}
