/*
 * Turns an iteration count into a wait time by delegating to one shared, static default
 * script-observer backoff strategy.
 */
using System;
using Octopus.Tentacle.Client.Scripts;

namespace CalvaDor.ExecutionsV2.Model.CalamariExecutions;

public static class DelayedDeliveryProvider
{
    static readonly IScriptObserverBackoffStrategy DefaultStrategy = new DefaultScriptObserverBackoffStrategy();

    public static TimeSpan GetDelayFor(int iteration) => DefaultStrategy.GetBackoff(iteration);
}
