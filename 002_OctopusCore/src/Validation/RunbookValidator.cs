/*
 * Validates a runbook document. The name must pass the name and path-segment checks, and the slug
 * must pass the slug check. A project id and a run retention policy are both required.
 */
using FluentValidation;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Validation
{
    public class RunbookValidator: AbstractValidator<Runbook>, IDocumentValidator<Runbook>
    {
        public RunbookValidator()
        {
            // The two name checks are separate rules, so each reports its own failure.
            RuleFor(p => p.Name).MustBeAValidName();
            RuleFor(p => p.Name).MustBeAValidPathSegment();
            RuleFor(p => p.Slug).MustBeAValidSlug();
            RuleFor(p => p.ProjectId).MustBeAValidId()
                .WithMessage("The Runbook must be assigned to a project.");
            RuleFor(p => p.RunRetentionPolicy).NotNull()
                .WithMessage("Please assign a run retention policy to the Runbook.");
        }
    }
}
