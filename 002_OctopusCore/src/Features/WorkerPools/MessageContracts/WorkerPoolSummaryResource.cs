using System.Collections.Generic;
using Octopus.Core.Resources;

namespace Octopus.Core.Features.WorkerPools.MessageContracts
{
    /// <summary>
    /// Counts and breakdowns for a single pool, limited to workers that pass the request filters.
    /// A worker shared with other pools is also counted in their summaries.
    /// </summary>
    public class WorkerPoolSummaryResource
    {
        public WorkerPoolResource WorkerPool { get; set; } = null!;
        public int TotalMachines { get; set; }
        public int TotalDisabledMachines { get; set; }
        public Dictionary<string, int> MachineHealthStatusSummaries { get; set; } = new();
        public Dictionary<string, int> MachineEndpointSummaries { get; set; } = new();
        public bool TentacleUpgradesRequired { get; set; }
        public string[] MachineIdsForCalamariUpgrade { get; set; } = [];
        public string[] MachineIdsForTentacleUpgrade { get; set; } = [];
    }
}
