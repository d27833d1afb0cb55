using System.Collections.Generic;

namespace Octopus.Core.Features.WorkerPools.MessageContracts
{
    /// <summary>
    /// Overall totals across all pools that pass the filters, together with one summary per listed
    /// pool. Each worker is counted once, even when it belongs to several pools.
    /// </summary>
    public class WorkerPoolsSummaryResource
    {
        public int TotalMachines { get; set; }
        public int TotalDisabledMachines { get; set; }
        public Dictionary<string, int> MachineHealthStatusSummaries { get; set; } = new();
        public Dictionary<string, int> MachineEndpointSummaries { get; set; } = new();
        public List<WorkerPoolSummaryResource> WorkerPoolSummaries { get; set; } = new();
        public bool TentacleUpgradesRequired { get; set; }
        public string[] MachineIdsForCalamariUpgrade { get; set; } = [];
        public string[] MachineIdsForTentacleUpgrade { get; set; } = [];
    }
}
