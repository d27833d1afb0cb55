/*
 * Carries the summary across all returned pools: totals over the filtered workers, with each
 * worker counted once, plus one entry per listed pool.
 */
using System.Collections.Generic;

namespace CalvaDor.Web.Api.Actions.Infrastructure.Summary
{
    internal class WorkerPoolsSummaryResource
    {
        public int TotalMachines { get; set; }
        public int TotalDisabledMachines { get; set; }
        public Dictionary<string, int> MachineHealthStatusSummaries { get; set; }
        public Dictionary<string, int> MachineEndpointSummaries { get; set; }
        /// <summary>
        /// Ordered by pool sort order, and empty pools may be left out.
        /// </summary>
        public List<WorkerPoolSummaryResource> WorkerPoolSummaries { get; set; }

        public bool TentacleUpgradesRequired { get; set; }
        public string[] MachineIdsForCalamariUpgrade { get; set; }
    }
}
