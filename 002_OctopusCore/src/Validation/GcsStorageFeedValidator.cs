/*
 * Validates a GcsStorageFeed: its feed type must be GcsStorage, and which credential is required
 * depends on the authentication mode.
 */
using FluentValidation;
using Octopus.Core.Model.GcsStorage;
using Octopus.Core.Packages;

namespace Octopus.Core.Validation
{
    public class GcsStorageFeedValidator : AbstractValidator<GcsStorageFeed>, IDocumentValidator<GcsStorageFeed>
    {
        public GcsStorageFeedValidator()
        {
            RuleFor(p => p.FeedType)
                .Must(p => p == FeedType.GcsStorage)
                .WithMessage("GcsStorageFeed should have a FeedType of `GcsStorage`");

            // OIDC takes precedence: with both flags set, an empty JSON key passes, and only
            // OidcDetails is checked below.
            When(
                p => p.UseServiceAccountKey && !p.IsUsingOidcAuthentication,
                () => RuleFor(p => p.ServiceAccountJsonKey).NotEmpty()
            );

            When(
                p => p.IsUsingOidcAuthentication,
                () =>
                {
                    RuleFor(p => p.OidcDetails).NotNull();
                }
            );
        }
    }
}
