/*
 * Sets up two maps for Project documents. ProjectRestriction covers view, edit and delete; it
 * scopes by the project's group and its own id and opens tenant-based access.
 * CreateProjectRestriction checks ProjectCreate scoped only by the group.
 */
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    public class ProjectRestriction : DocumentRestrictions<Project>
    {
        public ProjectRestriction()
        {
            AddProjectGroupScopeProperty(m => m.ProjectGroupId);
            AddProjectScopeProperty(m => m.Id);
            GainAccessToProjectsViaTenants();
            AddScopedRestriction(Permission.ProjectView, Permission.ProjectEdit, Permission.None, Permission.ProjectDelete);
        }
    }

    public class CreateProjectRestriction : DocumentRestrictions<Project>
    {
        public CreateProjectRestriction()
        {
            AddProjectGroupScopeProperty(m => m.ProjectGroupId);
            AddScopedRestriction(Permission.None, Permission.None, Permission.ProjectCreate, Permission.None);
        }
    }
}
