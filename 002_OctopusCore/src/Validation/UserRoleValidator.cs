/*
 * Checks a user role: its name must pass the 200-character name rule.
 */
using FluentValidation;
using Octopus.Core.Model.Users;
using Octopus.Core.Validation;

namespace Octopus.Core.Validation
{
    public class UserRoleValidator : AbstractValidator<UserRole>, IDocumentValidator<UserRole>
    {
        public UserRoleValidator()
        {
            RuleFor(p => p.Name).MustBeAValidName(200);
        }
    }
}
