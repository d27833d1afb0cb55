/*
 * Registers the system-level maintenance-mode request document, keyed by string, under the
 * OnlyAdministratorsCanMakeChangesInMaintenanceMode restriction. That restriction decides whether
 * creation is allowed from the current maintenance state and AdministerSystem.
 */
using Octopus.Core.Features.Maintenance;
using Octopus.Core.Model.Maintenance;
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class RequestSubjectToMaintenanceModeRestrictionDefinition: SystemDocumentRestrictionDefinition<RequestSubjectToMaintenanceMode, string>
    {
        public RequestSubjectToMaintenanceModeRestrictionDefinition()
        {
        }

        protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<RequestSubjectToMaintenanceMode, string> restrictionBuilder)
        {
            return restrictionBuilder.AddCustomRestriction<OnlyAdministratorsCanMakeChangesInMaintenanceMode>();
        }
    }
}
