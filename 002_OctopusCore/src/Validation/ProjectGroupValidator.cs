/*
 * Validates project groups, requiring only a valid name of at most 200 characters.
 */
namespace Octopus.Core.Validation;

using FluentValidation;
using Octopus.Core.Model.Projects;

public class ProjectGroupValidator : AbstractValidator<ProjectGroup>, IDocumentValidator<ProjectGroup>
{
    public ProjectGroupValidator()
    {
        RuleFor(p => p.Name).MustBeAValidName(200);
    }
}
