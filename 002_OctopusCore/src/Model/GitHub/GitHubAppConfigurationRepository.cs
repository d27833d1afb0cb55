using System;
using System.Threading;
using System.Threading.Tasks;
using Octokit;
using Octopus.Configuration;
using Octopus.Core;
using Octopus.Core.Features.GitHub.MessageContracts;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.Permissions;

namespace Octopus.Core.Model.GitHub
{
    public class GitHubAppConfigurationRepository : IGitHubAppConfigurationRepository
    {
        public static readonly string GitHubAppUrlPropertyKey = "Octopus.GitHubApp.Url";
        public static readonly string GitHubUrlPropertyKey = "Octopus.GitHub.Url";

        readonly IOctopusQueryExecutor queryExecutor;
        readonly IKeyValueStore keyValueStore;

        public GitHubAppConfigurationRepository(IOctopusQueryExecutor queryExecutor, IKeyValueStore keyValueStore)
        {
            this.queryExecutor = queryExecutor;
            this.keyValueStore = keyValueStore;
        }

        /// <summary>
        /// LoadRequired means a missing singleton row causes a failure rather than a null result.
        /// Null here means only that no registration has been set.
        /// </summary>
        public async Task<GitHubAppRegistrationId?> GetRegistrationId(CancellationToken cancellationToken)
        {
            var configuration = await queryExecutor.AsSystemRunner().LoadRequiredAsync<GitHubAppConfiguration>(GitHubAppConfiguration.SingletonId, cancellationToken);
            return configuration.InstanceRegistrationId;
        }

        /// <summary>
        /// The change is only marked as an update here. Nothing is persisted until the surrounding
        /// unit of work saves.
        /// </summary>
        public async Task ChangeRegistrationId(GitHubAppRegistrationId id, CancellationToken cancellationToken)
        {
            var configuration = await queryExecutor.AsSystemRunner().LoadRequiredAsync<GitHubAppConfiguration>(GitHubAppConfiguration.SingletonId, cancellationToken);
            configuration.InstanceRegistrationId = id;
            queryExecutor.AsSystemRunner().Update(configuration);
        }

        /// <summary>
        /// The document is loaded as the system runner, but the update permission is checked for
        /// the current caller. Call this before ClearRegistrationId, which performs no such check
        /// itself.
        /// </summary>
        public async Task AssertCanClearRegistration(CancellationToken cancellationToken)
        {
            var existing = await queryExecutor.AsSystemRunner().LoadRequiredAsync<GitHubAppConfiguration>(GitHubAppConfiguration.SingletonId, cancellationToken);
            queryExecutor.GetAccessChecker<GitHubAppConfiguration>().AssertCanUpdate(existing);
        }

        /// <summary>
        /// Only for use when uninstalling the server plugin and wanting to leave the system in a clean state.
        /// </summary>
        public async Task ClearRegistrationId(CancellationToken cancellationToken)
        {
            // Unlike the other methods, this one does not use AsSystemRunner and so runs under the
            // caller's own context.
            var configuration = await queryExecutor.LoadRequiredAsync<GitHubAppConfiguration>(GitHubAppConfiguration.SingletonId, cancellationToken);
            configuration.InstanceRegistrationId = null;
            queryExecutor.Update(configuration);
        }

        /// <summary>
        /// Returns the GitHub App URL from an environment variable or the default production URL.
        /// Used only for debugging during development.
        /// </summary>
        public async Task<string> GetGitHubAppUrl(CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            // The stored setting takes precedence over the environment variable, which in turn
            // takes precedence over the default.
            return keyValueStore.Get(GitHubAppUrlPropertyKey, ProtectionLevel.None) ?? Environment.GetEnvironmentVariable("OCTOPUS__GitHubApp__Url") ?? "https://githubapp.vendor.example";
        }

        /// <summary>
        /// Returns the GitHub URL from an environment variable or the default production value octokit.net uses (which will be GH enterprise for on-prem, github.com for cloud).
        /// It will return the variable exactly as it is set in config: eg with "api." prefix, if so provided, or without (which octokit will handle)
        /// Use only for debugging during development.
        /// </summary>
        public async Task<string> GetGitHubUrl(CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            // A stored value is returned exactly as written, without normalisation.
            return keyValueStore.Get(GitHubUrlPropertyKey, ProtectionLevel.None) ?? GitHubClient.GitHubApiUrl.ToString();
        }

        /// <summary>
        /// Setting to configure the header value when requesting data from GitHub's API (required for all public APIs).
        /// This value is not applicable when the full GH API is added to the server - instead we have specific enforcement around Octopus v2 access.
        /// </summary>
        public async Task<string> GetGitHubHeaderValue(CancellationToken cancellationToken)
        {
            // The method is async only to satisfy the interface. The value is constant.
            await Task.CompletedTask;
            return "octopus-deploy";
        }
    }
}
