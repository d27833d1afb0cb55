/*
 * Reports a single count of GitHub App connections. A per-space call counts only that space's
 * connections. The all-spaces call adds platform hub connections to the system-wide space count,
 * so its total can exceed the sum of per-space results. The counters are called synchronously;
 * awaiting a completed task only lets the methods satisfy the async interface.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.GitHub.PlatformHub;
using Octopus.Core.Model.GitHub.Spaces;
using Octopus.Core.Persistence;
using Octopus.Core.Features.GitHub.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;
namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors;

public class GitHubAppConnectionsCountCollector : ISpaceTelemetryCollector
{
    private readonly ICountDocuments<SpaceGitHubAppConnection, GitHubAppConnectionId> spaceGitHubAppConnectionsCounter;
    private readonly ICountDocuments<PlatformHubGitHubAppConnection, GitHubAppConnectionId> platformHubGitHubAppConnectionsCounter;

    public GitHubAppConnectionsCountCollector(ICountDocuments<SpaceGitHubAppConnection, GitHubAppConnectionId> spaceGitHubAppConnectionsCounter,
        ICountDocuments<PlatformHubGitHubAppConnection, GitHubAppConnectionId> platformHubGitHubAppConnectionsCounter)
    {
        this.spaceGitHubAppConnectionsCounter = spaceGitHubAppConnectionsCounter;
        this.platformHubGitHubAppConnectionsCounter = platformHubGitHubAppConnectionsCounter;
    }

    public string TelemetryKey => "githubappconnections";
    
    public async Task<KeyValuePair<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        return new(TelemetryKey, spaceGitHubAppConnectionsCounter.SpaceWideCount(spaceId));
    }

    public async Task<KeyValuePair<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        var spaceCount = spaceGitHubAppConnectionsCounter.SystemWideCount();
        var platformHubCount = platformHubGitHubAppConnectionsCounter.SystemWideCount();
        // Example: 5 space connections across all spaces and 2 platform hub connections report 7.
        return new(TelemetryKey, spaceCount + platformHubCount);
    }
}
