/*
 * Turns a group of feeds that share one feed type into counts per authentication method, keyed as
 * "FeedType.AuthMethod". A switch on the feed type picks one of three counting strategies; any
 * other type yields an empty dictionary. Every strategy writes through RecordAuthCount, which
 * drops zero counts, so only the methods actually in use appear.
 */
using Octopus.Core.Model.Docker;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Packages;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors;

public class FeedAuthenticationTelemetryResolver
{
    /// <summary>
    /// These labels become the key suffixes, so changing one changes the reported telemetry keys.
    /// </summary>
    const string Oidc = "OIDC";
    const string AccessKey = "AccessKey";
    const string UserNamePassword = "UserNamePassword";
    const string Anonymous = "Anonymous";
    const string Token = "Token";
    const string GCloudJsonKey = "GCloudJsonKey";

    public Dictionary<string, int> GetAuthenticationBreakdown(IGrouping<FeedType, Feed> feedGroup)
    {
        // The enum name is used as the key prefix, for example "Docker".
        var feedType = feedGroup.Key.ToString();
        return feedGroup.Key switch
        {
            FeedType.AwsElasticContainerRegistry => GetOidcBasedAuthenticationBreakdown(feedGroup, feedType, Oidc, AccessKey),
            FeedType.AzureContainerRegistry => GetOidcBasedAuthenticationBreakdown(feedGroup, feedType, Oidc, UserNamePassword),
            FeedType.GoogleContainerRegistry => GetOidcBasedAuthenticationBreakdown(feedGroup, feedType, Oidc, GCloudJsonKey),
            FeedType.GitHub => GetUsernamePasswordTokenAuthenticationBreakdown(feedGroup, feedType, true),
            FeedType.ArtifactoryGeneric => GetUsernamePasswordTokenAuthenticationBreakdown(feedGroup, feedType),
            FeedType.Npm => GetUsernamePasswordTokenAuthenticationBreakdown(feedGroup, feedType),
            FeedType.Docker => GetDockerAuthenticationBreakdown(feedGroup, feedType),
            _ => new Dictionary<string, int>()
        };
    }

    Dictionary<string, int> GetOidcBasedAuthenticationBreakdown(IGrouping<FeedType, Feed> feedGroup, string feedType,
        string oidcKey, string alternativeAuthKey)
    {
        var result = new Dictionary<string, int>();
        var oidcBasedAuthCount = 0;
        var alternativeAuthCount = 0;
        foreach (var feed in feedGroup)
        {
            // A feed that does not implement the OIDC interface, or has OIDC turned off, is
            // counted under the alternative label.
            if (feed is IOidcFeedAuthentication oidc && oidc.IsUsingOidcAuthentication)
            {
                oidcBasedAuthCount++;
            }
            else
            {
                alternativeAuthCount++;
            }
        }
        RecordAuthCount(result, feedType, oidcKey, oidcBasedAuthCount);
        RecordAuthCount(result, feedType, alternativeAuthKey, alternativeAuthCount);
        return result;
    }

    Dictionary<string, int> GetUsernamePasswordTokenAuthenticationBreakdown(
        IGrouping<FeedType, Feed> feedGroup,
        string feedType,
        bool supportsAnonymous = false)
    {
        var result = new Dictionary<string, int>();
        var anonymousCount = 0;
        var usernamePasswordAuthCount = 0;
        var tokenAuthCount = 0;
        foreach (var feed in feedGroup)
        {
            var hasUsername = !string.IsNullOrEmpty(feed.Username);
            // A password that is whitespace only, or missing entirely, counts as no password. A
            // username, by contrast, only needs to be non-empty.
            var hasPassword = !string.IsNullOrWhiteSpace(feed.Password?.Value);
            if (hasUsername && hasPassword)
            {
                usernamePasswordAuthCount++;
                continue;
            }
            if (!hasUsername && hasPassword)
            {
                tokenAuthCount++;
                continue;
            }
            // Reached when there is no password. The feed counts as anonymous only when the type
            // supports it. Otherwise, an Npm feed with a username but no password appears under no
            // auth key, only in its type total.
            if (supportsAnonymous)
            {
                anonymousCount++;
            }
        }
        if (supportsAnonymous)
        {
            RecordAuthCount(result, feedType, Anonymous, anonymousCount);
        }
        RecordAuthCount(result, feedType, UserNamePassword, usernamePasswordAuthCount);
        RecordAuthCount(result, feedType, Token, tokenAuthCount);
        return result;
    }

    Dictionary<string, int> GetDockerAuthenticationBreakdown(IGrouping<FeedType, Feed> feedGroup, string feedType)
    {
        var result = new Dictionary<string, int>();
        var anonymousCount = 0;
        var usernamePasswordAuthCount = 0;
        var jsonKeyAuthCount = 0;
        foreach (var plainFeed in feedGroup)
        {
            // A group entry that is not a DockerFeed is skipped, so it lands in no bucket at all.
            if (plainFeed is not DockerFeed dockerFeed)
            {
                continue;
            }

            // The "_json_key" username together with a non-blank password counts as GCloudJsonKey.
            // With a blank password, the username check below also fails, so the feed falls
            // through to anonymous.
            if (dockerFeed.Username == "_json_key")
            {
                if (!string.IsNullOrWhiteSpace(dockerFeed.Password?.Value))
                {
                    jsonKeyAuthCount++;
                    continue;
                }
            }

            if (!string.IsNullOrEmpty(dockerFeed.Username))
            {
                if (!string.IsNullOrWhiteSpace(dockerFeed.Password?.Value))
                {
                    usernamePasswordAuthCount++;
                    continue;
                }
            }

            // Anything left over counts as anonymous, including a username with no usable
            // password.
            anonymousCount++;
        }
        RecordAuthCount(result, feedType, Anonymous, anonymousCount);
        RecordAuthCount(result, feedType, UserNamePassword, usernamePasswordAuthCount);
        RecordAuthCount(result, feedType, GCloudJsonKey, jsonKeyAuthCount);
        return result;
    }

    /// <summary>
    /// Zero counts are omitted, so a method with no feeds produces no key rather than a 0 entry.
    /// </summary>
    void RecordAuthCount(Dictionary<string, int> result, string feedType, string authType, int count)
    {
        if (count == 0)
        {
            return;
        }

        result[feedType + "." + authType] = count;
    }
}
