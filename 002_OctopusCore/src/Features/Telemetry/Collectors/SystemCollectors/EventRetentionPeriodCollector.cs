/*
 * Reports the configured number of days that audit events are kept, read synchronously from the
 * retention configuration store.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Configuration;

namespace Octopus.Core.Features.Telemetry.Collectors.SystemCollectors
{
    public class EventRetentionPeriodCollector : ISystemTelemetryCollector
    {
        private readonly IEventRetentionConfigurationStore configurationStore;

        public EventRetentionPeriodCollector(IEventRetentionConfigurationStore configurationStore)
        {
            this.configurationStore = configurationStore;
        }

        public string TelemetryKey => "auditeventsretentionperiod";

        public async Task<KeyValuePair<string, object>> Collect(CancellationToken cancellationToken)
        {
            // Awaiting an already completed task lets a synchronous body satisfy the async Collect
            // signature. The other collectors that do no asynchronous work use the same line.
            await Task.CompletedTask;
            var eventRetentionDays = configurationStore.GetEventRetentionDays();
            return new KeyValuePair<string, object>(TelemetryKey, eventRetentionDays);
        }
    }
}
