/*
 * Validates a scoped user role by applying the shared id check, with the same 2000 argument, to
 * both its team and role ids.
 */
using FluentValidation;
using Octopus.Core.Model.Users;

namespace Octopus.Core.Validation
{
    public class ScopedUserRoleValidator : AbstractValidator<ScopedUserRole>, IDocumentValidator<ScopedUserRole>
    {
        public ScopedUserRoleValidator()
        {
            RuleFor(p => p.TeamId).MustBeAValidId(2000);
            RuleFor(p => p.UserRoleId).MustBeAValidId(2000);
        }
    }
}
