/*
 * Maps DashboardConfiguration to Nevermore columns for its environment, project, tenant and
 * tenant-tag filters, and for the owning space and user.
 */
using CalvaDor.MessageContracts;
using Nevermore.Mapping;

namespace Octopus.Core.Model.Dashboards
{
    public class DashboardConfigurationMap : DocumentMap<DashboardConfiguration>
    {
        public DashboardConfigurationMap()
        {
            Column(m => m.IncludedEnvironmentIds);
            Column(m => m.IncludedProjectIds);
            // IncludedTenantTags is stored with the ReferenceCollection column type.
            Column<ReferenceCollection>(m => m.IncludedTenantTags);
            Column(m => m.IncludedTenantIds);
            Column(m => m.SpaceId);
            Column(m => m.UserId);
        }
    }
}
