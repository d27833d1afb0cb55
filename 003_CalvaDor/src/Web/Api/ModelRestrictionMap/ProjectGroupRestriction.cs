/*
 * Splits project group access across two maps: one for view, edit and delete, and one only for
 * create.
 */
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    public class ProjectGroupRestriction : DocumentRestrictions<ProjectGroup>
    {
        public ProjectGroupRestriction()
        {
            // The group's own Id is the scope value for this map.
            AddProjectGroupScopeProperty(m => m.Id);
            AddScopedRestriction(Permission.ProjectGroupView, Permission.ProjectGroupEdit, Permission.None, Permission.ProjectGroupDelete);
        }
    }

    public class CreateProjectGroupRestriction : DocumentRestrictions<ProjectGroup>
    {
        public CreateProjectGroupRestriction()
        {
            // No scope property is added, so creation is checked against ProjectGroupCreate
            // without any group id.
            AddScopedRestriction(Permission.None, Permission.None, Permission.ProjectGroupCreate, Permission.None);
        }
    }
}
