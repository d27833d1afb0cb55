/*
 * Counts message handlers running at once and reports the peak seen since the previous observation
 * through an observable up-down counter on the given meter. Increment and decrement change the
 * live count under one lock. Each observation returns the peak and then resets it.
 */
using System;
using System.Diagnostics.Metrics;

namespace Octopus.Core.Infrastructure.ServiceBus
{
    public class ConcurrentMessageHandlerMetric
    {
        const string MetricName = "octopus_servicebus_concurrent_message_handler";

        private readonly object locker = new(); 
        int currentConcurrentMessageHandlers;
        int maxConcurrentMessageHandlers;
        
        public ConcurrentMessageHandlerMetric(Meter meter)
        {
            meter.CreateObservableUpDownCounter(
                MetricName,
                GetAndResetCounter,
                "handler",
                "The number of concurrent message handlers.");
        }

        public void IncrementCounter()
        {
            lock (locker)
            {
                currentConcurrentMessageHandlers++;
                // The peak only rises between observations, so brief bursts are not lost.
                maxConcurrentMessageHandlers = Math.Max(maxConcurrentMessageHandlers, currentConcurrentMessageHandlers);
            }
        }
        
        public void DecrementCounter()
        {
            lock (locker)
            {
                currentConcurrentMessageHandlers--;
            }
        }

        int GetAndResetCounter()
        {
            lock (locker)
            {
                var maximum = maxConcurrentMessageHandlers;
                // Reset to the live count, not zero, so handlers still running count toward the
                // next peak. For example, a peak of 5 with 2 still running reports 5, and the next
                // window starts at 2.
                maxConcurrentMessageHandlers = currentConcurrentMessageHandlers;
                return maximum;
            }
        }
    }
}
