/*
 * Maps tenants to storage, promoting name, project ids, tenant tags and space to columns, with
 * tenant names unique per space.
 */
using Nevermore.Mapping;

namespace Octopus.Core.Model.Tenants
{
    public class TenantMap : DocumentMap<Tenant>
    {
        public TenantMap()
        {
            Column(m => m.Name);
            Column(m => m.ProjectIds);
            Column(m => m.TenantTags);
            Column(m => m.SpaceId);
            Unique("TenantNamePerSpace", new[] { "Name", "SpaceId" }, "A tenant with this name already exists. Please choose a different name.");
        }
    }
}
