/*
 * Backoff strategy for script status checks that hands the delay calculation to a shared default
 * observer strategy.
 */
using CalvaDor.ExecutionsV2.Model.CalamariExecutions;
using System;
using NodaTime;
using Octopus.Tentacle.Client.Scripts;

namespace CalvaDor.ExecutionsV2.Model
{
    public class DelayedScriptStatusDeliveryStrategy : IScriptStatusCheckBackoffStrategy
    {
        private static readonly IScriptObserverBackoffStrategy DefaultStrategy = new DefaultScriptObserverBackoffStrategy();

        public TimeSpan CalculateDelay(Instant startTime, Instant currentTime, int iteration)
        {
            // startTime and currentTime are ignored, so the delay depends only on the iteration
            // count.
            return DefaultStrategy.GetBackoff(iteration);
        }
    }
}
