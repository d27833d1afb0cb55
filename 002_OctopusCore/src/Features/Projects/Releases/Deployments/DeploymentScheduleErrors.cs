/*
 * Supplies the fixed user-facing texts for three scheduling failures: a start time in the past, a
 * start more than 30 days ahead, and an expiry before the start. The texts only describe these
 * rules; nothing here checks them.
 */
namespace Octopus.Core.Features.Projects.Releases.Deployments
{
    public class DeploymentScheduleErrors : IScheduleErrorMessages
    {
        public string ScheduleInPastError => "Octopus Deploy is capable of many things, but not time travel. Please schedule your deployment to begin in the future.";

        public string ScheduleMoreThan30DaysInFutureError => "Deployments cannot be scheduled more than 30 days in advance.";

        public string ScheduleWillExpireError => "The deployment will expire before it has a chance to execute.  Please select an expiry time that occurs after the deployment is scheduled to begin.";
    }
}
