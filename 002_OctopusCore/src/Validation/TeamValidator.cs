/*
 * Checks a team: its name must pass the 200-character name rule and its slug the shared slug rule.
 */
using FluentValidation;
using Octopus.Core.Model.Users;
using Octopus.Core.Validation;

namespace Octopus.Core.Validation
{
    public class TeamValidator : AbstractValidator<Team>, IDocumentValidator<Team>
    {
        public TeamValidator()
        {
            RuleFor(p => p.Name).MustBeAValidName(200);
            RuleFor(p => p.Slug).MustBeAValidSlug();
        }
    }
}
