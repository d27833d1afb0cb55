using System.Collections.Concurrent;
using System.Diagnostics.Metrics;

namespace Octopus.Core.Infrastructure.OpenTelemetry.MetricProducers.Meters
{
    public class ActiveRpcCallsByMethod
    {
        private readonly string counterType;
        private readonly ConcurrentDictionary<string, ActiveRpcCalls> activeRpcCallsByMethod = new();

        public ActiveRpcCallsByMethod(Meter meter, string name, string counterType, string? description = null)
        {
            this.counterType = counterType;

            meter.CreateObservableCounter(
                name,
                ObserveMaximumActiveCallsSinceLastObserved,
                description: description);
        }

        /// <summary>
        /// Reported as an observable counter, but each value is a per-window peak that can fall
        /// between readings.
        /// </summary>
        internal IEnumerable<Measurement<long>> ObserveMaximumActiveCallsSinceLastObserved()
        {
            var list = new List<Measurement<long>>();
            foreach (var activeRpcCallsByMethodOfMethod in activeRpcCallsByMethod)
            {
                list.Add(new Measurement<long>(
                    activeRpcCallsByMethodOfMethod.Value.ObserveAndResetMaximumCalls(),
                    new KeyValuePair<string, object?>(counterType, activeRpcCallsByMethodOfMethod.Key)));
            }

            return list;
        }

        public void StartCall(string rpcName)
        {
            // StopCall also uses GetOrAdd, so a stop for a method with no recorded start still
            // creates an entry and drops its count below zero.
            activeRpcCallsByMethod.GetOrAdd(rpcName, _ => new ActiveRpcCalls()).StartCall();
        }

        public void StopCall(string rpcName)
        {
            activeRpcCallsByMethod.GetOrAdd(rpcName, _ => new ActiveRpcCalls()).StopCall();
        }

        private class ActiveRpcCalls
        {
            private readonly object counterLock = new();
            private long activeCalls;
            private long maximumActiveCalls;

            public void StartCall()
            {
                lock (counterLock)
                {
                    activeCalls++;
                    maximumActiveCalls = Math.Max(maximumActiveCalls, activeCalls);
                }
            }

            public void StopCall()
            {
                lock (counterLock)
                {
                    // Nothing stops the count going below zero, so StartCall and StopCall must be
                    // paired by the caller.
                    activeCalls--;
                }
            }

            public long ObserveAndResetMaximumCalls()
            {
                lock (counterLock)
                {
                    // The same reset as GetAndResetMaxCount elsewhere: the next window starts at
                    // the calls still open, not at zero.
                    var max = maximumActiveCalls;
                    // Consider one case where we have 20 requests, and we observe, then the next observation is only 5
                    // We should not report 20 again, but intsead we should report the number of calls that we actually observed since the last poll
                    // Otherwise, the chart will look like we had 20 very quick requests when we really just had 5 slower requests
                    maximumActiveCalls = activeCalls;
                    return max;
                }
            }
        }
    }
}
