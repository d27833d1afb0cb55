/*
 * Reports the number of Git credential documents as a telemetry entry under a fixed key. It counts
 * either within one space or across the whole system. The counter injected through the primary
 * constructor does the counting in both methods.
 */
using Octopus.Core.Model.GitCredentials;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors;

public class GitCredentialsCountCollector(ICountDocuments<GitCredential, string> gitCredentialsCounter)
    : ISpaceTelemetryCollector
{
    /// <summary>
    /// Both methods use this key, so per-space and system-wide results are reported under the same
    /// name.
    /// </summary>
    public string TelemetryKey { get; } = "gitcredentials";
    public async Task<KeyValuePair<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
    {
        // The counter call below is synchronous, so this awaited completed task only satisfies the
        // async signature of the collector interface.
        await Task.CompletedTask;
        return new KeyValuePair<string, object>(TelemetryKey, gitCredentialsCounter.SpaceWideCount(spaceId, null));
    }

    public async Task<KeyValuePair<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        return new KeyValuePair<string, object>(TelemetryKey, gitCredentialsCounter.SystemWideCount(null));
    }
}
