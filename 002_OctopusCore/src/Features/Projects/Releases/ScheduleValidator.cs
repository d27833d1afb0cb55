/*
 * Checks a requested queue time and expiry against the current UTC clock and returns the time to
 * queue at. Without a requested time, now is used and the result is not scheduled. With one, it
 * must be at least a minute ahead and within the 30-day window. Error texts come from the
 * IScheduleErrorMessages passed in.
 */
using System;
using Octopus.Time;
using Octopus.Core.Features.Projects.Releases.Deployments;

namespace Octopus.Core.Features.Projects.Releases
{
    public class ScheduleValidator : IScheduleValidator
    {
        private const int MaximumDeployWindow = 30;
        private readonly IClock clock;

        public ScheduleValidator(IClock clock)
        {
            this.clock = clock;
        }

        public ScheduleValidationResult ValidateSchedule(DateTimeOffset? queueTimeToValidate, DateTimeOffset? queueExpiryTimeToValidate, IScheduleErrorMessages errorMessages)
        {
            var queueTime = clock.GetUtcTime();
            var isScheduled = false;

            if (queueTimeToValidate != null)
            {
                var timeUntilDeployment = queueTimeToValidate.Value - queueTime;
                if (IsInThePast(timeUntilDeployment)) 
                    return ScheduleValidationResult.CreateInvalidResult(errorMessages.ScheduleInPastError);
                if (IsTooFarInTheFuture(timeUntilDeployment)) 
                    return ScheduleValidationResult.CreateInvalidResult(errorMessages.ScheduleMoreThan30DaysInFutureError);

                queueTime = queueTimeToValidate.Value;
                isScheduled = true;
            }

            // Expiry is compared with the effective queue time, which is the requested time or
            // else now; an expiry equal to it passes.
            if (queueExpiryTimeToValidate != null && queueExpiryTimeToValidate.Value < queueTime)
                return ScheduleValidationResult.CreateInvalidResult(errorMessages.ScheduleWillExpireError);

            return ScheduleValidationResult.CreateValidResult(queueTime, isScheduled);
        }

        private static bool IsInThePast(TimeSpan timeUntilDeployment)
        {
            // Anything under one minute ahead counts as past; for example, 30 seconds ahead is
            // rejected.
            return timeUntilDeployment < TimeSpan.FromMinutes(1);
        }

        private static bool IsTooFarInTheFuture(TimeSpan timeUntilDeployment)
        {
            // Days is the whole-day part, so 30 days 23 hours passes while 31 days fails.
            return timeUntilDeployment.Days > MaximumDeployWindow;
        }
    }
}
