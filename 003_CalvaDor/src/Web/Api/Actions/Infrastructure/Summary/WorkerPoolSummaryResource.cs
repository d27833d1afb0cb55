/*
 * Carries one worker pool's summary: the pool resource, its worker totals, its status and endpoint
 * tallies, and whether its workers need upgrades.
 */
using System.Collections.Generic;
using Octopus.Core.Resources;

namespace CalvaDor.Web.Api.Actions.Infrastructure.Summary
{
    internal class WorkerPoolSummaryResource
    {
        public WorkerPoolResource WorkerPool { get; set; }
        public int TotalMachines { get; set; }
        public int TotalDisabledMachines { get; set; }
        public Dictionary<string, int> MachineHealthStatusSummaries { get; set; }
        public Dictionary<string, int> MachineEndpointSummaries { get; set; }
        
        public bool TentacleUpgradesRequired { get; set; }
        /// <summary>
        /// A worker that belongs to several pools can be listed in several pool summaries.
        /// </summary>
        public string[] MachineIdsForCalamariUpgrade { get; set; }
    }
}
