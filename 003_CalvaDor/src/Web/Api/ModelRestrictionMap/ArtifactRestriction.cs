/*
 * Restricts artifact documents by scope: EnvironmentId, ProjectId and TenantId are registered as
 * scope properties before the view, edit, create and delete permissions are attached.
 */
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    public class ArtifactRestriction : DocumentRestrictions<Artifact>
    {
        public ArtifactRestriction()
        {
            AddEnvironmentScopeProperty(m => m.EnvironmentId);
            AddProjectScopeProperty(m => m.ProjectId);
            AddTenantScopeProperty(m => m.TenantId);
            AddScopedRestriction(Permission.ArtifactView, Permission.ArtifactEdit, Permission.ArtifactCreate, Permission.ArtifactDelete);
        }
    }
}
