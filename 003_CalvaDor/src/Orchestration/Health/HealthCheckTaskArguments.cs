/*
 * Carries the options for a health check task: an environment, a machine policy or an explicit
 * machine list to target. The constructor defaults the timeouts to five minutes overall and one
 * minute per machine.
 */
using System;
using Nevermore;

namespace CalvaDor.Orchestration.Health
{
    public class HealthCheckTaskArguments
    {
        private static readonly TimeSpan DefaultTotalTimeout = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan DefaultMachineTimeout = TimeSpan.FromMinutes(1);

        public HealthCheckTaskArguments()
        {
            Timeout = DefaultTotalTimeout;
            MachineTimeout = DefaultMachineTimeout;
        }

        public string EnvironmentId { get; set; }

        public string MachinePolicyId { get; set; }

        public TimeSpan? Timeout { get; set; }

        public TimeSpan? MachineTimeout { get; set; }

        public bool OnlyTestConnection { get; set; }

        /// <summary>
        /// Initialised to an empty collection with no setter, so callers add ids to it rather than
        /// assigning a new list.
        /// </summary>
        public ReferenceCollection MachineIds { get; } = new ReferenceCollection();
    }
}
