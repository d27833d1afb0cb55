using System;
using Octopus.Data.Model.Cloning;

namespace Octopus.Core.Model.Policies
{
    /// <summary>
    /// How and when machines are health checked: the script run for each shell, and either an
    /// interval or a cron expression (read in its timezone) for scheduling.
    /// </summary>
    public class MachineHealthCheckPolicy : IDeepCloneable<MachineHealthCheckPolicy>
    {
        public MachineScriptPolicy PowerShellHealthCheckPolicy { get; set; } = new();
        public MachineScriptPolicy BashHealthCheckPolicy { get; set; } = new();

        /// <summary>
        /// Null when the checks are scheduled by cron instead; the default is one day.
        /// </summary>
        public TimeSpan? HealthCheckInterval { get; set; } = TimeSpan.FromDays(1);
        public string? HealthCheckCron { get; set; }
        public string? HealthCheckCronTimezone { get; set; }
        public HealthCheckType HealthCheckType { get; set; }

        /// <summary>
        /// The script policies are cloned; every other member is immutable and copied.
        /// </summary>
        public MachineHealthCheckPolicy DeepClone() => new()
        {
            PowerShellHealthCheckPolicy = PowerShellHealthCheckPolicy?.DeepClone()!,
            BashHealthCheckPolicy = BashHealthCheckPolicy?.DeepClone()!,
            HealthCheckInterval = HealthCheckInterval,
            HealthCheckCron = HealthCheckCron,
            HealthCheckCronTimezone = HealthCheckCronTimezone,
            HealthCheckType = HealthCheckType
        };
    }
}
