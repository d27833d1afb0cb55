/*
 * Computes, for every machine policy, when its most recent health check task was queued, across
 * all spaces. GetLastQueuedTimes loads every task named Health through an unscoped query and
 * deserializes each task's arguments in memory. It keeps policy-scoped checks that name a policy
 * and takes the maximum queue time per policy. LastQueuedTimes wraps the result for lookup by
 * policy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.Policies;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.ServerTasks.HealthChecks;
using Octopus.Core.RelationalStorage;
using CalvaDor.MessageContracts.Features.Spaces;
using Serilog;

namespace CalvaDor.ScheduledJobs.Jobs.HealthCheck
{
    public class GetLastQueuedTimesForMachinePolicyHealthChecksQuery : IGetLastQueuedTimesForMachinePolicyHealthChecksQuery
    {
        readonly IOctopusQueryExecutor queryExecutor;

        /// <summary>
        /// Holds one grouped row; MachinePolicyId is not null here because the filter before the
        /// grouping drops tasks without one.
        /// </summary>
        internal class PolicyAndQueuedTime
        {
            public string? MachinePolicyId { get; set; }
            public DateTimeOffset LastQueued { get; set; }
        }

        public GetLastQueuedTimesForMachinePolicyHealthChecksQuery(IOctopusQueryExecutor queryExecutor)
        {
            this.queryExecutor = queryExecutor;
        }

        /// <summary>
        /// The queue time of the newest health check of each machine policy, across all spaces.
        /// </summary>
        public LastQueuedTimes GetLastQueuedTimes()
        {
            var serializer = new ServerTaskArgumentsJsonSerializer();
            // Only the name filter precedes ToList; the applicability and policy-id checks follow
            // it because they need the deserialized arguments. For example, a policy with checks
            // queued at 08:00 and 10:00 ends up with 10:00.
            var times = queryExecutor.WithoutScoping(nameof(GetLastQueuedTimes))
                .Query<ServerTask>()
                .Where(t => t.Name == "Health")
                .ToList()
                .Select(t => (Arguments: t.GetArguments<HealthCheckTaskArguments>(serializer), t.QueueTime))
                .Where(t => t.Arguments?.HealthCheckApplicability == HealthCheckApplicability.MachinePolicy && t.Arguments.MachinePolicyId != null)
                .GroupBy(t => t.Arguments!.MachinePolicyId)
                .Select(g => new PolicyAndQueuedTime { MachinePolicyId = g.Key, LastQueued = g.Max(t => t.QueueTime) })
                .ToList();
            return new LastQueuedTimes(times);
        }

        public class LastQueuedTimes
        {
            readonly Dictionary<string, DateTimeOffset> lastTimes;

            internal LastQueuedTimes(IReadOnlyList<PolicyAndQueuedTime> times)
            {
                // Keys are unique because each row comes from a GroupBy on the policy id, so
                // ToDictionary meets no duplicate. The null-forgiving operator relies on the
                // earlier null filter.
                lastTimes = times.ToDictionary(l => l.MachinePolicyId!, l => l.LastQueued);
            }

            /// <summary>
            /// Returns null for a policy with no matching health check, which lets callers tell a
            /// policy that was never checked from one with a real queue time.
            /// </summary>
            public DateTimeOffset? Get(MachinePolicy machinePolicy)
            {
                if (!lastTimes.TryGetValue(machinePolicy.Id, out var dateTimeOffset))
                {
                    return null;
                }

                return dateTimeOffset;
            }
        }
    }
}
