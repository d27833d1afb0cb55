/*
 * Scopes Interruption documents by the interruption's EnvironmentId, ProjectId and TenantId. The
 * scoped rule uses InterruptionView first and RunSystem in the last two positions, and
 * InterruptionUpdateRestriction is added after it.
 */
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using CalvaDor.Web.Infrastructure.Security;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    public class InterruptionRestriction : DocumentRestrictions<Interruption>
    {
        public InterruptionRestriction()
        {
            // The three scope properties are registered before AddScopedRestriction, so the scoped
            // permissions can be checked against these model ids.
            AddEnvironmentScopeProperty(m => m.EnvironmentId);
            AddProjectScopeProperty(m => m.ProjectId);
            AddTenantScopeProperty(m => m.TenantId);
            AddScopedRestriction(
                Permission.InterruptionView,
                Permission.None,
                Permission.RunSystem,
                Permission.RunSystem);
            Add<InterruptionUpdateRestriction>();
        }
    }
}
