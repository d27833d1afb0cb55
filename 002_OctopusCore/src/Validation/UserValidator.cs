/*
 * Checks a user: the username must pass the 200-character name rule, and the display name must
 * pass it too when one is set.
 */
using FluentValidation;
using Octopus.Core.Model.Users;
using Octopus.Core.Validation;

namespace Octopus.Core.Validation
{
    public class UserValidator : AbstractValidator<User>, IDocumentValidator<User>
    {
        public UserValidator()
        {
            RuleFor(u => u.Username).MustBeAValidName(200);
            // Only null skips the display name check; an empty string still goes through the name
            // rule.
            When(u => u.DisplayName != null,
                () =>
                {
                    RuleFor(u => u.DisplayName).MustBeAValidName(200);
                });
        }
    }
}
