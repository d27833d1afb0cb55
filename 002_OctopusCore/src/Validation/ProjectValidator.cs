/*
 * Checks a project's name, its project group and lifecycle references, and that its variable
 * template names are unique, attaching custom messages for missing references and duplicates.
 */
using FluentValidation;
using Octopus.Core.Model.Projects;

namespace Octopus.Core.Validation
{
    public class ProjectValidator : AbstractValidator<Project>, IDocumentValidator<Project>
    {
        public ProjectValidator()
        {
            RuleFor(p => p.Name).MustBeAValidName();
            RuleFor(p => p.Name).MustBeAValidPathSegment(200);
            RuleFor(p => p.ProjectGroupId).MustBeAValidId(50).WithMessage("The project must be assigned to a project group.");
            RuleFor(p => p.LifecycleId).MustBeAValidId(50).WithMessage("The project must be assigned to a lifecycle.");

            RuleFor(p => p.Templates).MustHaveUniqueNames("Variable template {0} is already in use by another variable template. Variable template names must be unique.",
                "Variable templates {0} are already in use by other Variable templates. Variable template must be unique.");
        }
    }
}
