/*
 * Validates an S3 feed. Its type must be S3, and unless machine credentials are used, both keys
 * must be non-empty.
 */
using FluentValidation;
using Octopus.Core.Model.S3;
using Octopus.Core.Packages;

namespace Octopus.Core.Validation
{
    public class S3FeedValidator : AbstractValidator<S3Feed>, IDocumentValidator<S3Feed>
    {
        public S3FeedValidator()
        {
            RuleFor(p => p.FeedType).Must(p => p == FeedType.S3)
                .WithMessage("S3Feed should have a FeedType of `S3`");

            // When UseMachineCredentials is true, neither key is checked.
            When(p => !p.UseMachineCredentials, () =>
            {
                RuleFor(p => p.AccessKey).NotEmpty();
                RuleFor(p => p.SecretKey).NotEmpty();
            });
        }
    }
}
