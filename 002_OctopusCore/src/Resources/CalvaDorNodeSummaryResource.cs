using System;
using Octopus.Core.Model.Clustering;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Resources
{
    /// <summary>
    /// One server node in the cluster summary: its settings, when it was last seen, its leadership
    /// rank, whether it is offline and how many tasks it is running.
    /// </summary>
    public class CalvaDorNodeSummaryResource : Resource, INamedResource
    {
        public string Name { get; set; } = null!;
        public bool IsInMaintenanceMode { get; set; }
        public int MaxConcurrentTasks { get; set; }
        public DateTimeOffset? LastSeen { get; set; }
        public LeadershipRank Rank { get; set; }
        public bool IsLeader { get; set; }
        public bool IsOffline { get; set; }
        public int RunningTaskCount { get; set; }
    }
}
