/*
 * Requires the FeedUri of any feed that exposes one to pass the shared URI rule.
 */
using FluentValidation;
using Octopus.Core.Model.NuGet;

namespace Octopus.Core.Validation
{
    public class FeedWithUriValidator : AbstractValidator<IFeedWithUri>, IDocumentValidator<IFeedWithUri>
    {
        public FeedWithUriValidator()
        {
            RuleFor(f => f.FeedUri).MustBeAValidUri<IFeedWithUri>();
        }
    }
}
