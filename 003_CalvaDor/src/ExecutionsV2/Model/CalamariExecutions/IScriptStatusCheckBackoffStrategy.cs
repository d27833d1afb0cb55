/*
 * Computes how long to wait before the next script status check, from the start time, the current
 * time and the iteration count.
 */
using System;
using NodaTime;

namespace CalvaDor.ExecutionsV2.Model.CalamariExecutions;

public interface IScriptStatusCheckBackoffStrategy
{
    TimeSpan CalculateDelay(Instant startTime, Instant currentTime, int iteration);
}
