/*
 * Restricts DynamicWorkerPoolConfiguration to system administrators with a single
 * SystemAdministratorsOnlyRestriction, as ArtifactStorageConfigurationRestriction does, and adds
 * no scope properties or scoped permissions.
 */
using Octopus.Core.DynamicWorkerPool;
using Octopus.Core.Model.Certificates;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Security;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    public class DynamicWorkerPoolConfigurationRestriction : DocumentRestrictions<DynamicWorkerPoolConfiguration>
    {
        public DynamicWorkerPoolConfigurationRestriction()
        {
            Add<SystemAdministratorsOnlyRestriction<DynamicWorkerPoolConfiguration>>();
        }
    }
}
