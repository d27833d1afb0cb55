/*
 * A persistable report type whose Id is fixed rather than stored per instance.
 */
using Octopus.Data.Model;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class DeploymentPermissionsReport : IId<string>, ICanBePersisted
    {
        public string Id => string.Empty;
    }
}
