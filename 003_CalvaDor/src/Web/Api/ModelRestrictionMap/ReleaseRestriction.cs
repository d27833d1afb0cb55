/*
 * Scopes releases by their ProjectId and lets tenant-based access to the project reach them. It
 * assigns the four release permissions in the view, edit, create and delete slots.
 */
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    public class ReleaseRestriction : DocumentRestrictions<Release>
    {
        public ReleaseRestriction()
        {
            AddProjectScopeProperty(m => m.ProjectId);
            GainAccessToProjectsViaTenants();
            AddScopedRestriction(Permission.ReleaseView, Permission.ReleaseEdit, Permission.ReleaseCreate, Permission.ReleaseDelete);
        }
    }
}
