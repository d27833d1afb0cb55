/*
 * Counts certificates in a single space or system-wide and returns the number, boxed as object,
 * paired with the key "certificates".
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;
using Octopus.Core.Model;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors;

public class CertificatesCountCollector : ISpaceTelemetryCollector
{
    readonly ICountDocuments<Certificate, string> certificatesCounter;

    public CertificatesCountCollector(ICountDocuments<Certificate, string> certificatesCounter)
    {
        this.certificatesCounter = certificatesCounter;
    }
    
    public string TelemetryKey => "certificates";

    [ItemNotNull]
    public async Task<KeyValuePair<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
    {
        // The completed-task await gives an async method with nothing asynchronous to wait for.
        // SpaceWideCount runs synchronously, and its result is wrapped in the returned task.
        await Task.CompletedTask;
        return new KeyValuePair<string, object>(TelemetryKey, certificatesCounter.SpaceWideCount(spaceId));
    }

    [ItemNotNull]
    public async Task<KeyValuePair<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
    {
        // Same shape as the per-space path, but without a space filter.
        await Task.CompletedTask;
        return new KeyValuePair<string, object>(TelemetryKey, certificatesCounter.SystemWideCount());
    }
}
