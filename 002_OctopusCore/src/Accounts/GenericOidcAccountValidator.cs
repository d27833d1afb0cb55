/*
 * Rejects an OIDC account with more than ten custom claims; exactly ten passes.
 */
using FluentValidation;

namespace Octopus.Core.Accounts;

internal class GenericOidcAccountValidator : AbstractValidator<GenericOidcAccountDetails>
{
    public GenericOidcAccountValidator()
    {
        RuleFor(p => p.CustomClaims).Must(p => p.Count <= 10).WithMessage("Custom claims must be 10 or fewer.");
    }
}
