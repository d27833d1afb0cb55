using CalvaDor.MessageContracts;
using Nevermore.Mapping;

namespace Octopus.Core.Model.Dashboards
{
    public class DashboardConfigurationMap : DocumentMap<DashboardConfiguration>
    {
        public DashboardConfigurationMap()
        {
            // Each included list is stored as a ReferenceCollection column.
            Column<ReferenceCollection>(m => m.IncludedEnvironmentIds);
            Column<ReferenceCollection>(m => m.IncludedProjectIds);
            Column<ReferenceCollection>(m => m.IncludedTenantTags);
            Column<ReferenceCollection>(m => m.IncludedTenantIds);
            Column(m => m.SpaceId);
            // The UserId column ties each configuration to one user.
            Column(m => m.UserId);
        }
    }
}
