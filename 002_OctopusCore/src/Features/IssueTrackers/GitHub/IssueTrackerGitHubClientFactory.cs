/*
 * Builds an Octokit client that sends requests through the server's HTTP handler, choosing the
 * credential type from which of username and password are filled.
 */
using System;
using System.Reflection;
using Octokit;
using Octopus.Data.Model;
using Octopus.Core.Http;
using Serilog;

namespace Octopus.Core.Features.IssueTrackers.GitHub;

static class IssueTrackerGitHubClientFactory
{
    public static IGitHubClient GetGitHubClient(string? username, SensitiveString? password, bool isEnabled, IOctopusHttpClientFactory octopusHttpClientFactory, ILogger logger)
    {
        var userAgent = "octopus-github-issue-tracker";

        // The check happens before any client is built.
        if (!isEnabled)
            throw new InvalidOperationException($"A request was made for a {nameof(IGitHubClient)}, but the {Assembly.GetEntryAssembly()?.GetName().Name ?? "<unknown>"} is not enabled");

        var client = new GitHubClient(
            new Connection(
                new ProductHeaderValue(userAgent),
                new Octokit.Internal.HttpClientAdapter(() => octopusHttpClientFactory.HttpClientHandler)));

        // Both blank gives an anonymous client.
        if (string.IsNullOrWhiteSpace(username) && string.IsNullOrWhiteSpace(password?.Value))
            return client;

        // Username and password both set use login-and-password credentials.
        if (!string.IsNullOrWhiteSpace(username) && !string.IsNullOrWhiteSpace(password?.Value))
            client.Credentials = new Credentials(username, password?.Value);

        // A password without a username is used as a token. A username without a password matches
        // no branch and also yields an anonymous client.
        if (string.IsNullOrWhiteSpace(username) && !string.IsNullOrWhiteSpace(password?.Value))
            client.Credentials = new Credentials(password?.Value);

        return client;
    }
}
