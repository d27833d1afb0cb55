/*
 * The username must be non-null and contain a non-whitespace character; "   " fails.
 */
using FluentValidation;

namespace Octopus.Core.Accounts
{
    internal class UsernamePasswordAccountValidator: AbstractValidator<UsernamePasswordAccountDetails>
    {
        public UsernamePasswordAccountValidator()
        {
            RuleFor(x => x.Username).NotEmpty();
        }
    }
}
