/*
 * Validates a DockerFeed used as a Helm repository: FeedUri must be a valid URI that names the
 * repository root, not its YAML index.
 */
using System;
using FluentValidation;
using FluentValidation.Validators;
using Octopus.Core.Model.Docker;

namespace Octopus.Core.Validation
{
    public class HelmFeedValidator : AbstractValidator<DockerFeed>, IDocumentValidator<DockerFeed>
    {
        public HelmFeedValidator()
        {
            RuleFor(f => f.FeedUri).MustBeAValidUri();
            RuleFor(feed => feed).Custom((feed, context) =>
            {
                // A URI ending in index.yaml is rejected; the match is case-sensitive, and a null
                // URI is left to the URI rule above.
                if (feed.FeedUri != null && feed.FeedUri.EndsWith(".yaml"))
                    context.AddFailure(new FluentValidation.Results.ValidationFailure("FeedUri",
                        "The Helm URL provided should be the repository root and not the YAML index file. Please remove the file segment from the URL and try again."));
            });
        }
    }
}
