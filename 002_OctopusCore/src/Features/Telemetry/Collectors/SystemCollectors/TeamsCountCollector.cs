/*
 * Reports the total number of teams across the whole system as a single telemetry value. It uses
 * the document counter's system-wide count, not a per-space one. The count is taken synchronously;
 * awaiting a completed task only fits the asynchronous interface.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Telemetry.Collectors.SystemCollectors;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;

namespace Octopus.Core.Features.Telemetry.Collectors.SystemCollectors
{
    public class TeamsCountCollector : ISystemTelemetryCollector
    {
        private readonly ICountDocuments<Team, string> teamsCounter;

        public TeamsCountCollector(ICountDocuments<Team, string> teamsCounter)
        {
            this.teamsCounter = teamsCounter;
        }

        public string TelemetryKey => "teams";

        public async Task<KeyValuePair<string, object>> Collect(CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            return new KeyValuePair<string, object>(TelemetryKey, teamsCounter.SystemWideCount());
        }
    }
}
