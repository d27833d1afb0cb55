/*
 * Gathers the per-machine health summaries that checks running in parallel add, and guards the one
 * list with a lock so that adds, snapshots and the success test cannot interleave.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Orchestration.ServerTasks.HealthChecks;

namespace CalvaDor.Orchestration.ServerTasks.HealthCheck
{
    public class HealthResultCollator : IHealthResultCollator
    {
        readonly List<IMachineHealthSummary> results = new List<IMachineHealthSummary>();

        /// <summary>
        /// The getter returns a copied array, so callers can enumerate it while other checks keep
        /// adding.
        /// </summary>
        public IReadOnlyCollection<IMachineHealthSummary> Results { get { lock (results) { return results.ToArray(); } } }

        public void Add(IMachineHealthSummary result)
        {
            lock (results)
            {
                results.Add(result);
            }
        }

        public bool WasSuccessful()
        {
            lock (results)
            {
                // With no results this returns true.
                return !results.Any(r => r.CausesHealthCheckToFail);
            }
        }
    }
}
