/*
 * Supplies HTTP clients for GitHub calls. Their handler wraps every send, synchronous or async, in
 * a tracing activity and tags it with GitHub's rate limit headers. The base factory receives a
 * delegate that builds this handler with the proxy configuration and gzip/deflate decompression
 * applied.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using Octopus.Core.Http;
using Octopus.Diagnostics.OpenTelemetry;

namespace Octopus.Core.Git.Repositories.GitHub;

public class GitHubTracedHttpClientFactory : HttpClientFactoryBase, IGitHubTracedHttpClientFactory
{
    public GitHubTracedHttpClientFactory(HttpClientProxyConfiguration config) : base(() => new GithubTracedHttpHandler()
        .UseProxyConfiguration(config)
        .UseAutomaticDecompression(DecompressionMethods.GZip |
                                   DecompressionMethods.Deflate))
    {
    }
}

public class GithubTracedHttpHandler : HttpClientHandler
{
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The activity is disposed after tagging, so its span covers the whole request. When no
        // listener samples the Git source, it is null and tagging is skipped. If the send throws,
        // no tags are added, but the activity is still disposed.
        using var activity = StartGitHubClientActivity();
        var response =  await base.SendAsync(request, cancellationToken);
        AddActivityTags(activity, response);
        return response;
    }

    protected override HttpResponseMessage Send(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        using var activity = StartGitHubClientActivity();
        var response = base.Send(request, cancellationToken);
        AddActivityTags(activity, response);
        return response;
    }

    Activity? StartGitHubClientActivity()
    {
        return ActivitySources.Git.StartActivity("GitHubRequest", ActivityKind.Internal);
    }
    
    static void AddActivityTags(Activity? activity, HttpResponseMessage response)
    {
        // Only the first value of each header is recorded, and a header missing from the response
        // adds no tag.
        if (activity != null && response.Headers.TryGetValues("x-ratelimit-remaining", out var rateLimitRemaining)
            && rateLimitRemaining.Any())
        {
            activity.AddTag("github.ratelimit-remaining", rateLimitRemaining.First());
        }

        if (activity != null && response.Headers.TryGetValues("x-ratelimit-resource", out var rateLimitResource)
            && rateLimitResource.Any())
        {
            activity.AddTag("github.ratelimit-resource", rateLimitResource.First());
        }
    }
}
