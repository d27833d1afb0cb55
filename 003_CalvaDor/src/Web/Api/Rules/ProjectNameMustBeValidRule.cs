/*
 * Vetoes saving a project named "New" and formats the rejected name into the description's
 * placeholder to build the bad-request message.
 */
using System;
using CalvaDor.Web.Infrastructure.Api;
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;

namespace CalvaDor.Web.Api.Rules
{
    public class ProjectNameMustBeValidRule : PersistenceRule<Project, ProjectResource>
    {
        public override string Description => "A project cannot be named '{0}'";

        protected override void AfterMapBeforeStore(Project project, ProjectResource resource, ISpecialRuleContext context)
        {
            // The match ignores case and surrounding whitespace, so " new " is rejected and "New
            // project" is not; a null or empty name skips the check.
            if (!string.IsNullOrEmpty(project.Name) && project.Name.Trim().Equals("New", StringComparison.OrdinalIgnoreCase))
            {
                context.VetoResponse = ErrorResponse.BadRequest(string.Format(Description, project.Name));
            }
        }
    }
}
