/*
 * Counts lifecycles that have at least one phase flagged as a priority phase, either in one space
 * or across all spaces, and reports the count as a single integer under "prioritylifecycles". Both
 * collect methods delegate to GetPriorityLifecyclesCount, which adds the space filter and its
 * parameter only when a space id is supplied.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Database;
using Octopus.Core.RelationalStorage;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors
{
    public class PriorityLifecyclesCountCollector : ISpaceTelemetryCollector
    {
        private readonly IDocumentStore<Lifecycle, string> lifecycleDocumentStore;

        public PriorityLifecyclesCountCollector(IDocumentStore<Lifecycle, string> lifecycleDocumentStore)
        {
            this.lifecycleDocumentStore = lifecycleDocumentStore;
        }

        public string TelemetryKey => "prioritylifecycles";

        public async Task<KeyValuePair<string, object>> CollectForSpace(SpaceId spaceId,
            CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            var telemetryKey = TelemetryKey;

            // Passing the space id makes the shared query add its space filter. The all-spaces
            // call below omits it.
            var result = await GetPriorityLifecyclesCount(cancellationToken, spaceId);

            return new KeyValuePair<string, object>(telemetryKey, result);
        }

        public async Task<KeyValuePair<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            var telemetryKey = TelemetryKey;
            
            var result = await GetPriorityLifecyclesCount(cancellationToken);
            
            return new KeyValuePair<string, object>(telemetryKey, result);
        }

        public async Task<int> GetPriorityLifecyclesCount(CancellationToken cancellationToken,
            SpaceId? spaceId = null)
        {
            // CROSS APPLY OPENJSON expands each lifecycle's Phases array into one row per phase
            // and reads IsPriorityPhase as text, which is why the comparison is against the string
            // 'true'. COUNT(DISTINCT Id) collapses those rows again, so a lifecycle with two
            // priority phases counts once.
            var query = """SELECT Count(DISTINCT Id) FROM [Lifecycle] CROSS APPLY OPENJSON([JSON], '$.Phases') WITH (IsPriorityPhase VARCHAR(200) '$.IsPriorityPhase') WHERE IsPriorityPhase = 'true'""";
            CommandParameterValues? parameters = null;
            // The filter is appended with AND because the base query already ends in a WHERE
            // condition. When no space is given, parameters stay null and the count spans every
            // space.
            if(spaceId is not null)
            {
                query += " AND SpaceId = @spaceId";
                parameters = new CommandParameterValues { { "spaceId", spaceId } };
            }
            
            var queryExecutor = await lifecycleDocumentStore.GetQueryExecutorAsync(cancellationToken);
            return await queryExecutor
                              .DbContext
                              .Database
                              .ExecuteScalarAsync<int>(
                                  query,
                                  cancellationToken,
                                  parameters);
        }
    }
}
