/*
 * Requires a token account to have a valid name and a non-empty token.
 */
using FluentValidation;
using Octopus.Core.Model.Environments.Accounts;

namespace Octopus.Core.Validation
{
    public class TokenAccountValidator : AbstractValidator<TokenAccount>, IDocumentValidator<TokenAccount>
    {
        public TokenAccountValidator()
        {
            RuleFor(p => p.Name).MustBeAValidName();
            RuleFor(p => p.Token).NotEmpty();
        }
    }
}
