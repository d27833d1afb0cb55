/*
 * Checks a feed's Name as a path segment and its Slug with the shared slug rule.
 */
using FluentValidation;
using Octopus.Core.Model.Feeds;

namespace Octopus.Core.Validation
{
    public class FeedValidator : AbstractValidator<Feed>, IDocumentValidator<Feed>
    {
        static readonly int FeedPrefixLength = "feeds-".Length;

        public FeedValidator()
        {
            // Subtracting the six characters of "feeds-" from 50 limits names to 44 characters.
            RuleFor(p => p.Name).MustBeAValidPathSegment<Feed>(50 - FeedPrefixLength);
            RuleFor(p => p.Slug).MustBeAValidSlug<Feed>();
        }
    }
}
