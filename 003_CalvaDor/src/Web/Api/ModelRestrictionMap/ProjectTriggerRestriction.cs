/*
 * Combines the environment and tenant checks of ProjectTriggerEnvironmentsRestriction with project
 * scoping by ProjectId and the trigger permissions for view, edit, create and delete.
 */
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    public class ProjectTriggerRestriction : DocumentRestrictions<ProjectTrigger>
    {
        public ProjectTriggerRestriction()
        {
            Add<ProjectTriggerEnvironmentsRestriction>();
            AddProjectScopeProperty(m => m.ProjectId);
            AddScopedRestriction(Permission.TriggerView, Permission.TriggerEdit, Permission.TriggerCreate, Permission.TriggerDelete);
        }
    }
}
