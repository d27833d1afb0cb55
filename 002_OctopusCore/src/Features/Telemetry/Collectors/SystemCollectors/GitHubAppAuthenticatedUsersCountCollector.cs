/*
 * Reports a system-wide count of stored GitHub App tokens as the number of users authenticated
 * through the app.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.GitHub.MessageContracts;
using Octopus.Core.Model.GitHub;
using Octopus.Core.Persistence;

namespace Octopus.Core.Features.Telemetry.Collectors.SystemCollectors
{
    /// <summary>
    /// The counter is a primary-constructor parameter captured by Collect. SystemWideCount is
    /// called synchronously, which is why Collect only awaits a completed task.
    /// </summary>
    public class GitHubAppAuthenticatedUsersCountCollector(ICountDocuments<GitHubAppToken, GitHubAppTokenId> gitHubAppTokenCounter) : ISystemTelemetryCollector
    {
        public string TelemetryKey => "githubappauthenticatedusers";

        public async Task<KeyValuePair<string, object>> Collect(CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            return new KeyValuePair<string, object>(TelemetryKey, gitHubAppTokenCounter.SystemWideCount());
        }
    }
}
