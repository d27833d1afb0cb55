/*
 * Turns an unresponsiveness report into a general execution error whose message gives the total
 * time without activity.
 */
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

namespace CalvaDor.ExecutionsV2.Model.UnresponsiveExecutions;

public static class UnresponsiveProcessExecutionError
{
    public static KnownExecutionError From(IWasUnresponsive wasUnresponsive)
    {
        return KnownExecutionError.CreateGeneralError(MessageFrom(wasUnresponsive));
    }

    static string MessageFrom(IWasUnresponsive wasUnresponsive)
    {
        // Adds the configured timeout to the overdue time; for example, a 24-hour timeout overdue
        // by 5 minutes reports 24 hours 5 minutes.
        var timeElapsedSinceLastActivity = wasUnresponsive.TimeoutDuration + wasUnresponsive.OverdueDuration;
        return $"Operation has been unresponsive for {timeElapsedSinceLastActivity}";
    }
}
