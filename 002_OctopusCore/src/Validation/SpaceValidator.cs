/*
 * Checks a space's name twice, as a valid name and as a valid path segment, each with a limit of
 * 50.
 */
using FluentValidation;
using Octopus.Core.Model.Spaces;

namespace Octopus.Core.Validation;

public class SpaceValidator : AbstractValidator<Space>, IDocumentValidator<Space>
{
    public SpaceValidator()
    {
        RuleFor(p => p.Name).MustBeAValidName(50);
        RuleFor(p => p.Name).MustBeAValidPathSegment(50);
    }
}
