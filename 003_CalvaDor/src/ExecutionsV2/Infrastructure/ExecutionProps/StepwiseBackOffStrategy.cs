using System;
using System.Collections.Generic;
using System.Linq;
using NodaTime;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

namespace CalvaDor.ExecutionsV2.Infrastructure.ExecutionProps;

/// <summary>
///     The main backoff strategy used for polling of a resource based on how long that resource has been running.
///     The resource can be whatever you need to poll until it is complete (e.g. linux script pod)
/// </summary>
public class StepwiseBackOffStrategy
{
    readonly int initialDelayMs;
    readonly List<StepwiseStep> orderedSteps;

    public StepwiseBackOffStrategy(StepwiseConfiguration configuration)
    {
        initialDelayMs = configuration.InitialDelayMs;
        // Steps are sorted once here so CalculateDelay can take the last step whose start has
        // passed; configured order does not matter.
        orderedSteps = configuration.Steps.OrderBy(s => s.StartsAtMs).ToList();
    }

    public TimeSpan CalculateDelay(Instant startTime, Instant currentTime, int iteration)
    {
        var elapsedScriptDurationMs = (currentTime - startTime).TotalMilliseconds;
        // StartsAtMs is compared with a strict less-than, so a step at 0 only applies once any
        // time has elapsed. Example: at 7000ms elapsed with steps at 0 and 6000, the 6000 step
        // wins. With no matching step the initial delay is used.
        var delayMs = orderedSteps.LastOrDefault(stepwiseStep => stepwiseStep.StartsAtMs < elapsedScriptDurationMs)
            ?.DelayMs
                      ?? initialDelayMs;
        return TimeSpan.FromMilliseconds(delayMs);
    }
}
