/*
 * Checks GitHub settings submitted by a caller before they are saved, and reports the outcome as a
 * list of categorised messages rather than as a thrown error. The request is gated by an update
 * permission on the GitHub configuration setting. The base URL is validated, then credentials from
 * the request (or the stored ones when left empty) are tried against GitHub. A Success message may
 * be followed by a Warning when the tracker is disabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octokit;
using Octopus.Core.Features.Configuration.Server.MessageContracts;
using Octopus.Core.Features.IssueTrackers.GitHub.Configuration;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Security.Permissions;
using Octopus.Data.Model;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;
using Octopus.Core.Http;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.IssueTrackers;
using CalvaDor.MessageContracts.Features.IssueTrackers.GitHub;
using Serilog;

namespace Octopus.Core.Features.IssueTrackers.GitHub;

class GitHubConnectivityCheckRequestHandler : IHandleRequest<GitHubConnectivityCheckRequest, GitHubConnectivityCheckResponse>
{
    readonly IGitHubConfigurationStore store;
    readonly IOctopusHttpClientFactory octopusHttpClientFactory;
    readonly IEnumerable<IConfigurationSettingsProvider> providers;
    readonly IAccessChecker<ConfigurationSetting> accessChecker;
    readonly ILogger log;

    public GitHubConnectivityCheckRequestHandler(
        IGitHubConfigurationStore configurationStore,
        IOctopusHttpClientFactory octopusHttpClientFactory,
        IEnumerable<IConfigurationSettingsProvider> providers,
        IAccessChecker<ConfigurationSetting> accessChecker,
        ILogger logger)
    {
        this.store = configurationStore;
        this.octopusHttpClientFactory = octopusHttpClientFactory;
        this.providers = providers;
        this.accessChecker = accessChecker;
        this.log = logger;
    }

    public async Task<GitHubConnectivityCheckResponse> Handle(GitHubConnectivityCheckRequest request, CancellationToken cancellationToken)
    {
        // SingleOrDefault throws if more than one provider matches the id, and the DomainException
        // covers none. Both sit outside the try, so they reach the caller instead of becoming
        // messages.
        var setting = providers.SingleOrDefault(p => string.Equals(p.Id, GitHubConfigurationStore.SingletonId, StringComparison.OrdinalIgnoreCase))
            ?? throw new DomainException("Could not find a configuration set matching id " + GitHubConfigurationStore.SingletonId + ".");

        // The permission check also runs outside the try, so an access failure propagates rather
        // than being reported as an Error message.
        accessChecker.AssertCanUpdate(new ConfigurationSetting(setting));

        var messages = new List<ConnectivityCheckMessage>();
        try
        {
            var baseUrl = request.BaseUrl;

            if (string.IsNullOrEmpty(baseUrl))
            {
                messages.Add(new ConnectivityCheckMessage(ConnectivityCheckMessageCategory.Error, "Please provide a value for GitHub Base Url."));
                return new GitHubConnectivityCheckResponse(messages);
            }

            if (!ValidateUrl(baseUrl))
            {
                messages.Add(new ConnectivityCheckMessage(ConnectivityCheckMessageCategory.Error, "Invalid data received."));
                return new GitHubConnectivityCheckResponse(messages);
            }

            // An empty field in the request means "keep the stored value", so a password does not
            // have to be re-entered just to test it.
            var username = request.UserName;
            if (string.IsNullOrEmpty(username))
            {
                username = store.GetUsername();
            }

            var password = request.Password.ToSensitiveString();
            if (string.IsNullOrEmpty(password?.Value))
            {
                password = store.GetPassword();
            }

            try
            {
                // isEnabled is passed as true so the factory does not throw for a disabled
                // tracker; the disabled state is reported later as a Warning.
                var githubClient = IssueTrackerGitHubClientFactory.GetGitHubClient(username, password, true, octopusHttpClientFactory, log);
                // Fetching the current user only proves the credentials work; the result is
                // discarded.
                await githubClient.User.Current();
            }
            catch (AuthorizationException e)
            {
                messages.Add(new ConnectivityCheckMessage(ConnectivityCheckMessageCategory.Error, "Got an AuthorizationException while validating credentials: " + e.Message));
                return new GitHubConnectivityCheckResponse(messages);
            }

            messages.Add(new ConnectivityCheckMessage(ConnectivityCheckMessageCategory.Success, "Successfully connected to GitHub"));

            if (!await store.GetIsEnabledAsync(cancellationToken))
            {
                messages.Add(new ConnectivityCheckMessage(ConnectivityCheckMessageCategory.Warning, "The GitHub Issue Tracker is not enabled, so its functionality will not currently be available"));
            }

            return new GitHubConnectivityCheckResponse(messages);
        }
        catch (Exception e)
        {
            messages.Add(new ConnectivityCheckMessage(ConnectivityCheckMessageCategory.Error, e.ToString()));
            return new GitHubConnectivityCheckResponse(messages);
        }
    }

    static bool ValidateUrl(string url)
    {
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            if (IsCorrectScheme(uri.Scheme))
            {
                // Uri.Fragment is empty when there is no "#" part, so only URLs without a fragment
                // pass.
                return string.IsNullOrWhiteSpace(uri.Fragment);
            }
        }

        return false;
    }

    static bool IsCorrectScheme(string scheme) => new[] { "http", "https" }.Contains(scheme);
}
