/*
 * Checks only the account name; username and password are not validated here.
 */
using FluentValidation;
using Octopus.Core.Model.Environments.Accounts;

namespace Octopus.Core.Validation
{
    public class UsernamePasswordAccountValidator : AbstractValidator<UsernamePasswordAccount>, IDocumentValidator<UsernamePasswordAccount>
    {
        public UsernamePasswordAccountValidator()
        {
            RuleFor(p => p.Name).MustBeAValidName();
        }
    }
}
