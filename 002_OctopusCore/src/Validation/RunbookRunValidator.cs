/*
 * A runbook run needs a non-empty name. The runbook and snapshot ids are only checked for null, so
 * an empty string passes.
 */
using FluentValidation;
using Octopus.Core.Model.Projects;

namespace Octopus.Core.Validation
{
    public class RunbookRunValidator:AbstractValidator<RunbookRun>, IDocumentValidator<RunbookRun>
    {
        public RunbookRunValidator()
        {
            RuleFor(p => p.Name).NotEmpty();
            RuleFor(p => p.RunbookId).NotNull();
            RuleFor(p => p.RunbookSnapshotId).NotNull();
        }
    }
}
