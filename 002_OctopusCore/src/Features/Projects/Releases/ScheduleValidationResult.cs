/*
 * Carries ScheduleValidator's outcome: either an error message, or the queue time together with
 * whether it was explicitly scheduled.
 */
using System;

namespace Octopus.Core.Features.Projects.Releases
{
    public class ScheduleValidationResult
    {
        /// <summary>
        /// Invalid results leave IsScheduled false and QueueTime at default(DateTimeOffset).
        /// </summary>
        private ScheduleValidationResult(bool isValid, string errorMessage)
        {
            IsValid = isValid;
            ErrorMessage = errorMessage;
        }

        /// <summary>
        /// Valid results leave ErrorMessage null.
        /// </summary>
        private ScheduleValidationResult(bool isValid, bool isScheduled, DateTimeOffset queueTime)
        {
            IsValid = isValid;
            IsScheduled = isScheduled;
            QueueTime = queueTime;
        }

        public bool IsValid { get; }
        public bool IsScheduled { get; }
        public DateTimeOffset QueueTime { get; }
        public string ErrorMessage { get; }

        /// <summary>
        /// Both constructors are private, so these two factories are the only ways to create a
        /// result.
        /// </summary>
        public static ScheduleValidationResult CreateInvalidResult(string errorMessage)
        {
            return new ScheduleValidationResult(false, errorMessage);
        }

        public static ScheduleValidationResult CreateValidResult(DateTimeOffset queueTime, bool isScheduled)
        {
            return new ScheduleValidationResult(true, isScheduled, queueTime);
        }
    }
}
