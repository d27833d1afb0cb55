/*
 * Supplies four read-only NodaTime durations that callers read as the timing settings for checking
 * and handling unresponsive executions.
 */
using NodaTime;

namespace CalvaDor.ExecutionsV2.Model.UnresponsiveExecutions;

public interface IUnresponsiveExecutionTimeoutProvider
{
    Duration InitialDelayBeforeFirstTimeoutCheck { get; }
    Duration MinimumServerUptime { get; }
    Duration TimeSinceLastActivityBeforeTimeout { get; }
    Duration TimeToAllowForHandlingInitialTimeout { get; }
}
