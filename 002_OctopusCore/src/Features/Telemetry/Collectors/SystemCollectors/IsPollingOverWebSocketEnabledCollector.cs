/*
 * Reports whether polling over WebSockets is enabled. It infers this from whether a WebSocket
 * prefix is configured.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Configuration;

namespace Octopus.Core.Features.Telemetry.Collectors.SystemCollectors
{
    public class IsPollingOverWebSocketEnabledCollector : ISystemTelemetryCollector
    {
        private readonly ICommunicationsConfiguration communicationsConfiguration;

        public IsPollingOverWebSocketEnabledCollector(ICommunicationsConfiguration communicationsConfiguration)
        {
            this.communicationsConfiguration = communicationsConfiguration;
        }

        public string TelemetryKey => "pollingoverwebsocket";

        public async Task<KeyValuePair<string, object>> Collect(CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            // The flag is derived, not stored. A null, empty or whitespace-only prefix gives
            // false, and any other text gives true.
            return new KeyValuePair<string, object>(TelemetryKey, !string.IsNullOrWhiteSpace(communicationsConfiguration.WebSocketPrefix));
        }
    }
}
