/*
 * Validates NuGet feed documents. The feed type must be NuGet, download attempts must be at least
 * one and the retry backoff must not be negative. A whole-feed check rejects credentials on feeds
 * whose URI is not HTTP or HTTPS.
 */
using FluentValidation;
using FluentValidation.Results;
using Octopus.Core.Model.NuGet;
using Octopus.Core.Packages;
using System.Text.RegularExpressions;

namespace Octopus.Core.Validation;

public class NuGetFeedValidator : AbstractValidator<NuGetFeed>, IDocumentValidator<NuGetFeed>
{
    public NuGetFeedValidator()
    {
        RuleFor(f => f.FeedType)
            .Must((p) => p == FeedType.NuGet)
            .WithMessage($"NuGetFeeds should have a FeedType of `{nameof(FeedType.NuGet)}`");

        RuleFor(f => f.DownloadAttempts)
            .Must(p => p >= 1)
            .WithMessage("The number of attempts should be at least 1");

        RuleFor(f => f.DownloadRetryBackoffSeconds)
            .Must(p => p >= 0)
            .WithMessage("The retry backoff should be at least 0 seconds");

        RuleFor(feed => feed)
            .Custom((feed, context) =>
        {
            if(string.IsNullOrWhiteSpace(feed.FeedUri))
                return;

            if (Regex.IsMatch(feed.FeedUri, "^http(s)?://", RegexOptions.IgnoreCase)) 
                return;

            // A failure needs both a username and a password value; either one alone, or a null
            // Password, is accepted.
            if(string.IsNullOrWhiteSpace(feed.Username) || string.IsNullOrWhiteSpace(feed.Password?.Value))
                return;

            context.AddFailure(new ValidationFailure("Username", "Username and Password, are only supported for HTTP/HTTPS feeds"));
        });
    }
}
