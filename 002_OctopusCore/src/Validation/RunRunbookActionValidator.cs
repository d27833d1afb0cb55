/*
 * Validates a runbook trigger action. Exactly one of a runbook id or a non-empty tag set must be
 * given. A given id must pass the shared id check. At least one environment id is required, and
 * each must pass that check.
 */
using System.Linq;
using FluentValidation;
using Octopus.Core.Model.Projects.ProjectTrigger;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.TagSets;

namespace Octopus.Core.Validation;

public class RunRunbookActionValidator : AbstractValidator<RunRunbookAction>, IValidateProjectTriggerActions
{
    internal const string RunbookMissing = "Please select a runbook to run";
    internal const string RunbookOrTagsMissing = "Please select either a runbook or runbook tags";
    internal const string BothRunbookAndTagsSpecified = "Please select either a runbook or runbook tags, not both";
    internal const string EnvironmentsMissing = "Please select at least one environment for this runbook trigger";

    public RunRunbookActionValidator()
    {
        // Both rules test the whole action, and null tags count as none. With neither set, the
        // first rule fails. With RunbookId "x" and tags ["a"], the second gives
        // BothRunbookAndTagsSpecified.
        RuleFor(rra => rra)
            .Must(rra => (!string.IsNullOrEmpty(rra.RunbookId)) || (rra.RunbookTags != null && rra.RunbookTags.Any())).WithMessage(RunbookOrTagsMissing)
            .Must(rra => (string.IsNullOrEmpty(rra.RunbookId) || rra.RunbookTags == null || !rra.RunbookTags.Any())).WithMessage(BothRunbookAndTagsSpecified);

        // The guard means an empty id reports only the either-or message, not RunbookMissing as
        // well.
        When(rra => (!string.IsNullOrEmpty(rra.RunbookId)), () =>
        {
            RuleFor(rra => rra.RunbookId)
                .MustBeAValidId().WithMessage(RunbookMissing);
        });

        RuleFor(rra => rra.EnvironmentIds)
            .NotEmpty()
            .WithMessage(EnvironmentsMissing);

        // An invalid entry reuses EnvironmentsMissing rather than an id-specific message.
        RuleForEach(rra => rra.EnvironmentIds)
            .MustBeAValidId()
            .WithMessage(EnvironmentsMissing);
    }
}
