/*
 * Reports which audit stream provider is configured, as one system telemetry entry. Collect loads
 * the stored configuration with the fixed id "audit-stream" and works out the provider from the
 * runtime type name of its StreamConfiguration.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Auditing.AuditStream;
using Octopus.Core.Persistence;

namespace Octopus.Core.Features.Telemetry.Collectors.SystemCollectors;

public class AuditStreamConfigurationCollector : ISystemTelemetryCollector
{
    private IDocumentStore<AuditStreamConfiguration, string> auditStreamDocumentStore;

    public AuditStreamConfigurationCollector(IDocumentStore<AuditStreamConfiguration, string> auditStreamDocumentStore)
    {
        this.auditStreamDocumentStore = auditStreamDocumentStore;
    }

    public string TelemetryKey => "auditstreamprovider";

    public async Task<KeyValuePair<string, dynamic?>> Collect(CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        var auditStreamConfiguration = await auditStreamDocumentStore.GetAsync("audit-stream", cancellationToken);
        // An inactive stream yields an empty string, and so does an active one with no
        // StreamConfiguration. Otherwise every occurrence of "AuditStreamConfiguration" is
        // stripped from the type name, so a type named FooAuditStreamConfiguration reports "Foo".
        var provider = !auditStreamConfiguration.Active
            ? ""
            : auditStreamConfiguration.StreamConfiguration?.GetType().Name.Replace("AuditStreamConfiguration", "") ?? "";

        return new KeyValuePair<string, dynamic?>(TelemetryKey, provider);
    }
}
