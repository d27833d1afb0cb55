/*
 * OpenTelemetry audit-stream settings: an endpoint, an OTLP protocol from the Serilog sink
 * package, an optional secret held as a SensitiveValue, and extra headers.
 */
using System.Collections.Generic;
using CalvaDor.MessageContracts;
using Serilog.Sinks.OpenTelemetry;

namespace Octopus.Core.Resources.AuditStream.MessageContracts
{
    public class OpenTelemetryAuditStreamConfigurationResource : IAuditStreamConfigurationResource
    {
        public string? OpenTelemetryEndpoint { get; set; }

        public OtlpProtocol OpenTelemetryProtocol { get; set; }

        public SensitiveValue? OpenTelemetrySecret { get; set; }

        /// <summary>
        /// Starts as an empty dictionary, so headers can be added without a null check.
        /// </summary>
        public IDictionary<string, string> OpenTelemetryHeaders { get; set; } = new Dictionary<string, string>();
    }
}
