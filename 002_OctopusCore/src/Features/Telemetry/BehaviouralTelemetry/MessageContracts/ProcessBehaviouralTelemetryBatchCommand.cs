/*
 * Defines a system-scoped command that carries a batch of Amplitude events, inherited from
 * AmplitudeEventBatchPayload, and pairs it with an empty response type.
 */
using System.Net;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Amplitude;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using Octopus.Time;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.MessageContracts
{
    [MessageContract]
    public class ProcessBehaviouralTelemetryBatchCommand : AmplitudeEventBatchPayload,
                                                           ICommand<ProcessBehaviouralTelemetryBatchCommand, ProcessBehaviouralTelemetryBatchResponse>,
                                                           ISystemScoped
    {
        /// <summary>
        /// Marked optional, so a command may arrive without a forwarded client address and handlers
        /// must allow for null.
        /// </summary>
        [Optional]
        public IPAddress ForwardingForIpAddress { get; set; }
    }

    [MessageContract]
    public class ProcessBehaviouralTelemetryBatchResponse
    {
    }
}
