using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.ScheduledJobs.MessageContracts
{
    [MessageContract]
    public class SchedulerConfigurationModifiedEvent : IEvent
    {
        /// <summary>
        /// A null jobName applies isEnabled to the entire scheduler; coordinatorKey identifies
        /// whoever waits for the change to land.
        /// </summary>
        public SchedulerConfigurationModifiedEvent(string? jobName, bool isEnabled, string coordinatorKey)
        {
            JobName = jobName;
            IsEnabled = isEnabled;
            CoordinatorKey = coordinatorKey;
        }

        // Used when switching scheduled jobs on or off.
        // Null if all scheduled jobs.
        // The job name where only a single job is affected.
        [Optional]
        public string? JobName { get; }

        [Required]
        public bool IsEnabled { get; }

        [Required]
        public string CoordinatorKey { get; }
    }
}
