/*
 * Validates a Lifecycle: name and slug go through the shared checks, each phase goes through
 * PhaseValidator, and both retention policies must be set.
 */
using FluentValidation;
using Octopus.Core.Model.Lifecycles;

namespace Octopus.Core.Validation
{
    public class LifecycleValidator : AbstractValidator<Lifecycle>, IDocumentValidator<Lifecycle>
    {
        public LifecycleValidator()
        {
            RuleFor(p => p.Name).MustBeAValidName(200);
            RuleFor(p => p.Slug).MustBeAValidSlug();
            // Failures from each phase are reported under that phase's index, such as Phases[0].
            RuleForEach(p => p.Phases).SetValidator(new PhaseValidator());

            RuleFor(p => p.ReleaseRetentionPolicy)
                .NotNull()
                .WithMessage("Please assign a release retention policy to the lifecycle.");
            RuleFor(p => p.TentacleRetentionPolicy)
                .NotNull()
                .WithMessage("Please assign a Tentacle files retention policy to the lifecycle.");
        }
    }
}
