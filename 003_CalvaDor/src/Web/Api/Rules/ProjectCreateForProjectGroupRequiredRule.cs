/*
 * Before a project resource is mapped onto its stored model, checks that the user may create
 * projects in the target project group. The check runs only for new projects or moves between
 * groups, so editing a project inside its current group needs no ProjectCreate permission.
 */
using System;
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    public class ProjectCreateForProjectGroupRequiredRule : PersistenceRule<Project, ProjectResource>
    {
        public override string Description => "User must have permission to create projects in the project group.";

        protected override void BeforeMap(Project model, ProjectResource resource, ISpecialRuleContext context)
        {
            base.BeforeMap(model, resource, context);

            // A null model means a create; group ids are compared ignoring case, so
            // ProjectGroups-1 and projectgroups-1 count as the same group and not as a move.
            if (model == null ||
                !string.Equals(model.ProjectGroupId, resource.ProjectGroupId, StringComparison.OrdinalIgnoreCase))
            {
                if (!context.Principal.IsAuthorizedFor(Permission.ProjectCreate, resource.ProjectGroupId))
                {
                    context.Principal.NotAllowed(Permission.ProjectCreate,
                        "You do not have permission to create projects in this project group, or to move projects to this project group.");
                }
            }
        }
    }
}
