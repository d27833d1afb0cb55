/*
 * Turns a license usage warning level and a usage type name into an event builder. One switch
 * picks the event category and a matching switch picks the message text, and Create joins the two.
 * Both switches accept only the four warning levels and throw for any other value, such as
 * UnderLimit.
 */
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Core.Model.Events;

namespace CalvaDor.ScheduledJobs.Jobs.LimitWarning
{
    public class LicenseUsageLimitEventFactory
    {
        /// <summary>
        /// Example: FirstWarning with type "Project" gives category LicenseUsageFirstWarning and
        /// text "License Usage Limit for Project at 80%". The trailing space in the prefix
        /// separates the two parts.
        /// </summary>
        public static EventBuilder Create(LimitWarningStatus limitWarningStatus, string type)
        {
            var eventCategory = GetEventCategory(limitWarningStatus);
            var eventMessage = GetEventMessage(limitWarningStatus, type);
            
            return Event.Build(eventCategory).Append("License Usage ").Append(eventMessage);
        }

        internal static EventCategory GetEventCategory(LimitWarningStatus limitWarningStatus)
        {
            switch (limitWarningStatus)
            {
                case LimitWarningStatus.FirstWarning:
                    return EventCategory.LicenseUsageFirstWarning;
                case LimitWarningStatus.SecondWarning:
                    return EventCategory.LicenseUsageSecondWarning;
                case LimitWarningStatus.ThirdWarning:
                    return EventCategory.LicenseUsageThirdWarning;
                case LimitWarningStatus.AtLimit:
                    return EventCategory.LicenseUsageAtLimit;
            }
            
            // Reached for UnderLimit or any other value, so callers must filter those out first,
            // as the raiser does before calling Create.
            throw new System.InvalidOperationException($"Cannot create event for {limitWarningStatus}");
        }
        
        internal static string GetEventMessage(LimitWarningStatus limitWarningStatus, string type)
        {
            switch (limitWarningStatus)
            {
                case LimitWarningStatus.FirstWarning:
                    return $"Limit for {type} at 80%";
                case LimitWarningStatus.SecondWarning:
                    return $"Limit for {type} 90%";
                case LimitWarningStatus.ThirdWarning:
                    return $"Limit for {type} 95%";
                case LimitWarningStatus.AtLimit:
                    return $"Limit for {type} reached";
            }
            
            // Must stay in step with GetEventCategory so that both accept the same set of
            // statuses.
            throw new System.InvalidOperationException($"Cannot create event for {limitWarningStatus}");
        }
    }
}
