/*
 * Validates an environment group in an insights report: the name must pass the shared name rule,
 * each environment entry must be a well-formed id, and the list as a whole must hold ids that
 * exist in the current space.
 */
using System;
using FluentValidation;
using Octopus.Core.Model;
using Octopus.Core.Model.Insights;
using Octopus.Core.Spaces;
using Octopus.Core.Validation;

namespace Octopus.Core.Features.Insights.Reports
{
    public class InsightsEnvironmentGroupValidator : AbstractValidator<InsightsEnvironmentGroup>
    {
        public InsightsEnvironmentGroupValidator(Lazy<ISpacePartition> spacePartition, IdExistenceChecker existenceChecker)
        {
            RuleFor(g => g.Name)
                .MustBeAValidName();

            RuleForEach(g => g.Environments)
                .MustBeAValidId();

            RuleFor(w => w.Environments)
                .MustHaveIdsThatExist(existenceChecker, spacePartition.Value.GetSpaceId(), "environment");
        }
    }
}
