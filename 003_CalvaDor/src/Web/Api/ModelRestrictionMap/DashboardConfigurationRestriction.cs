/*
 * Registers NoRestrictions for DashboardConfiguration documents, so this map adds neither scope
 * properties nor permission requirements.
 */
using Octopus.Core.Model.Dashboards;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    public class DashboardConfigurationRestriction : DocumentRestrictions<DashboardConfiguration>
    {
        public DashboardConfigurationRestriction()
        {
            Add<NoRestrictions<DashboardConfiguration>>();
        }
    }
}
