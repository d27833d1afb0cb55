/*
 * NotEmpty rejects a null Token, which ContributeVariables and GetCredential both dereference.
 */
using FluentValidation;

namespace Octopus.Core.Accounts
{
    internal class TokenAccountValidator: AbstractValidator<TokenAccountDetails>
    {
        public TokenAccountValidator()
        {
            RuleFor(p => p.Token).NotEmpty();
        }
    }
}
