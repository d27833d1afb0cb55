/*
 * Guards MaintenanceConfiguration documents with a rule that limits data changes to system
 * administrators.
 */
using Octopus.Core.Model.Maintenance;
using CalvaDor.Web.Infrastructure.Security;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    public class MaintenanceConfigurationRestrictions : DocumentRestrictions<MaintenanceConfiguration>
    {
        public MaintenanceConfigurationRestrictions()
        {
            Add<OnlySystemAdministratorsCanModifyDataRestriction<MaintenanceConfiguration>>();
        }
    }
}
