/*
 * Supplies runbook-run wording for the three schedule errors that ScheduleValidator can return;
 * each property returns a fixed string.
 */
using Octopus.Core.Features.Projects.Releases.Deployments;
namespace Octopus.Core.Features.Projects.Releases
{
    public class RunbookScheduleErrorMessages : IScheduleErrorMessages
    {
        public string ScheduleInPastError => "Octopus Deploy is capable of many things, but not time travel. Please schedule your Runbook Run to begin in the future.";

        /// <summary>
        /// The 30 in this text is written out separately from ScheduleValidator's
        /// MaximumDeployWindow constant.
        /// </summary>
        public string ScheduleMoreThan30DaysInFutureError => "Runbook Runs cannot be scheduled more than 30 days in advance.";

        public string ScheduleWillExpireError => "The Runbook Run will expire before it has a chance to execute.  Please select an expiry time that occurs after the Runbook Run is scheduled to begin.";
    }
}
