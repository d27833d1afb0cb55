/*
 * A runbook snapshot needs a valid name and a runbook id, and any notes it has are limited in
 * length.
 */
using System.Diagnostics.CodeAnalysis;
using FluentValidation;
using Octopus.Core.Model.Projects;

namespace Octopus.Core.Validation
{
    [SuppressMessage("MicrosoftCodeQualityAnalyzers", "CA1062:Validate arguments of public methods", Justification = "FluentValidation ensures these are not null")]
    public class RunbookSnapshotValidator : AbstractValidator<RunbookSnapshot>, IDocumentValidator<RunbookSnapshot>
    {
        public RunbookSnapshotValidator()
        {
            RuleFor(p => p.Name).MustBeAValidName();
            RuleFor(p => p.RunbookId).NotNull();

            // Null or whitespace-only notes skip the length rule entirely. Otherwise notes of 1 to
            // 200 characters pass, and 201 characters fail.
            When(x => !string.IsNullOrWhiteSpace(x.Notes), () =>
            {
                RuleFor(p => p.Notes).Length(1, 200);
            });
        }
    }
}
