using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.Policies;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.RelationalStorage;
using CalvaDor.MessageContracts.Features.Spaces;
using Serilog;

namespace CalvaDor.ScheduledJobs.Jobs.HealthCheck
{
    public class GetLastQueuedTimesForMachinePolicyHealthChecksQuery : IGetLastQueuedTimesForMachinePolicyHealthChecksQuery
    {
        readonly IOctopusQueryExecutor queryExecutor;

        internal class PolicyAndQueuedTime
        {
            public string? MachinePolicyId { get; set; }
            public DateTimeOffset LastQueued { get; set; }
        }

        public GetLastQueuedTimesForMachinePolicyHealthChecksQuery(IOctopusQueryExecutor queryExecutor)
        {
            this.queryExecutor = queryExecutor;
        }

        public class LastQueuedTimes
        {
            readonly Dictionary<string, DateTimeOffset> lastTimes;

            internal LastQueuedTimes(IReadOnlyList<PolicyAndQueuedTime> times)
            {
                // Each input row must carry a non-null policy id, and no id may appear twice.
                // Otherwise building the dictionary throws.
                lastTimes = times.ToDictionary(l => l.MachinePolicyId!, l => l.LastQueued);
            }

            public DateTimeOffset? Get(MachinePolicy machinePolicy)
            {
                // A policy with no recorded health check gets null rather than a default time.
                if (!lastTimes.TryGetValue(machinePolicy.Id, out var dateTimeOffset))
                {
                    return null;
                }

                return dateTimeOffset;
            }
        }
    }
}
