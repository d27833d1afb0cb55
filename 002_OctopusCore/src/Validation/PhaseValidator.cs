/*
 * Validates a lifecycle phase by requiring its name to pass the MustBeAValidName rule.
 */
using FluentValidation;
using Octopus.Core.Model.Lifecycles;

namespace Octopus.Core.Validation;

public class PhaseValidator : AbstractValidator<Phase>
{
    public PhaseValidator()
    {
        RuleFor(p => p.Name).MustBeAValidName();
    }
}
