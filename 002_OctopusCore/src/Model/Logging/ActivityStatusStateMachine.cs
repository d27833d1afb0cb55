/*
 * Tracks an activity's status from the categories of its log entries and combines it with child
 * statuses. Update feeds each category through one transition: Failed, Skipped and Canceled are
 * final, Fatal fails, Finished gives Success or SuccessWithWarning depending on whether a Warning
 * or Error was seen, and Abandoned skips a pending activity or cancels a running or successful
 * one. GetInheritedStatus then lets children change what the parent reports.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Resources;

namespace Octopus.Core.Model.Logging
{
    public partial class ActivityStatusStateMachine
    {
        /// <summary>
        /// Sticky: once a Warning or Error arrives, a later Finished gives SuccessWithWarning.
        /// </summary>
        bool warningEncountered;

        public ActivityStatus Status { get; private set; } = ActivityStatus.Pending;

        public static ActivityStatus GetInheritedStatus(ActivityStatus parentStatus, List<ActivityStatus> childStatuses)
        {
            // A pending parent with any child doing work reports Running.
            if (parentStatus == ActivityStatus.Pending && AnyOtherThan(childStatuses, ActivityStatus.Pending, ActivityStatus.Skipped))
                return ActivityStatus.Running;

            // The Count check is needed because All is true for an empty list.
            if(parentStatus == ActivityStatus.Success && childStatuses.Count > 0 && childStatuses.All(x => x == ActivityStatus.Skipped))
                return ActivityStatus.Skipped;
            // A Failed child overrides a successful parent, including one with warnings.
            if (parentStatus is ActivityStatus.Success or ActivityStatus.SuccessWithWarning && Any(childStatuses, ActivityStatus.Failed))
                return ActivityStatus.Failed;
            if (parentStatus == ActivityStatus.Success && Any(childStatuses, ActivityStatus.SuccessWithWarning))
                return ActivityStatus.SuccessWithWarning;
            // Example: parent Success with children Success and Running reports Running.
            if (parentStatus == ActivityStatus.Success && Any(childStatuses, ActivityStatus.Pending, ActivityStatus.Running))
                return ActivityStatus.Running;
            return parentStatus;
        }

        public static bool AnyOtherThan(List<ActivityStatus> statuses, params ActivityStatus[] statusesToCheck)
        {
            return statuses.Any(s => !statusesToCheck.Contains(s));
        }

        public void Update(ActivityLogEntryCategory category)
        {
            Status = Update(Status, category, ref warningEncountered);
        }

        static ActivityStatus Update(ActivityStatus currentStatus, ActivityLogEntryCategory category, ref bool warned)
        {
            if (currentStatus is ActivityStatus.Failed or ActivityStatus.Skipped or ActivityStatus.Canceled)
                return currentStatus;

            // Error only marks a warning; it does not fail the activity, only Fatal does.
            if (category is ActivityLogEntryCategory.Warning or ActivityLogEntryCategory.Error)
                warned = true;

            switch (category)
            {
                case ActivityLogEntryCategory.Warning:
                case ActivityLogEntryCategory.Error:
                case ActivityLogEntryCategory.Planned:
                    // These categories never move Pending to Running.
                    return currentStatus;
                case ActivityLogEntryCategory.Fatal:
                    return ActivityStatus.Failed;
                case ActivityLogEntryCategory.Finished:
                    return warned ? ActivityStatus.SuccessWithWarning : ActivityStatus.Success;
                case ActivityLogEntryCategory.Abandoned:
                    return currentStatus switch
                    {
                        ActivityStatus.Pending => ActivityStatus.Skipped,
                        ActivityStatus.Running or ActivityStatus.Success => ActivityStatus.Canceled,
                        _ => currentStatus
                    };
                default:
                    // Any other category, such as Info, starts a pending activity.
                    return currentStatus == ActivityStatus.Pending ? ActivityStatus.Running : currentStatus;
            }
        }
    }
}
