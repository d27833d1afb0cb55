/*
 * Only system administrators may modify UpgradeAvailability documents; this is the single
 * restriction registered for the type.
 */
using Octopus.Core.Model.Installation;
using CalvaDor.Web.Infrastructure.Security;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    public class UpgradeAvailabilityRestriction : DocumentRestrictions<UpgradeAvailability>
    {
        public UpgradeAvailabilityRestriction()
        {
            Add<OnlySystemAdministratorsCanModifyDataRestriction<UpgradeAvailability>>();
        }
    }
}
