/*
 * Only system administrators may modify UpgradeConfiguration documents; this is the single
 * restriction registered for the type.
 */
using Octopus.Core.Model.Upgrades;
using CalvaDor.Web.Infrastructure.Security;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    public class UpgradeConfigurationRestriction : DocumentRestrictions<UpgradeConfiguration>
    {
        public UpgradeConfigurationRestriction()
        {
            Add<OnlySystemAdministratorsCanModifyDataRestriction<UpgradeConfiguration>>();
        }
    }
}
