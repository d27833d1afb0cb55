/*
 * Reports how many connections the issue tracker extension's configuration holds. It reads that
 * extension's JSON configuration row inside a read-committed transaction. When the extension is
 * not enabled it reports 0; otherwise it counts the objects in the connections array. Any
 * exception, for example from unparsable JSON, is caught and also reported as 0.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.Features.Telemetry.Collectors.SystemCollectors;
using Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Database;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Features.Telemetry.Collectors.SystemCollectors;

class TemporaryAzureDevOpsConnectionsCountCollector : ISystemTelemetryCollector
{
    readonly IRawRelationalStore store;

    public TemporaryAzureDevOpsConnectionsCountCollector(IRawRelationalStore store)
    {
        this.store = store;
    }

    public string TelemetryKey => "azure-devops-connections-count";

    public async Task<KeyValuePair<string, object>> Collect(CancellationToken cancellationToken)
    {
        try
        {
            using var transaction = await store.BeginTransactionAsync(nameof(TemporaryAzureDevOpsConnectionsCountCollector), cancellationToken, IsolationLevel.ReadCommitted);
            JObject json = JObject.Parse(await transaction.DbContext.Database.ExecuteScalarAsync<string>("SELECT JSON FROM ExtensionConfiguration WHERE Id = @id", cancellationToken,
                new CommandParameterValues { { "Id", "issuetracker-azuredevops-v2" } }));

            // An IsEnabled value that is missing or null casts to a null bool?, and ?? false then
            // treats it as disabled, giving 0 connections.
            if (!((bool?)json["IsEnabled"] ?? false))
            {
                return new KeyValuePair<string, object>(TelemetryKey, 0);
            }

            // Values<JObject>() enumerates the array items as objects. When there is no
            // Connections property, the null-conditional falls back to a count of 0.
            int count = json["Connections"]?.Values<JObject>().Count() ?? 0;
            return new KeyValuePair<string, object>(TelemetryKey, count);
        }
        catch (Exception)
        {
        }
        return new KeyValuePair<string, object>(TelemetryKey, 0);
    }
}
