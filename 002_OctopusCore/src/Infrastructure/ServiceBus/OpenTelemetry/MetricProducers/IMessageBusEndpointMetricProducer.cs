/*
 * Records a publish failure for a given message type.
 */
using System;

namespace Octopus.Core.Infrastructure.ServiceBus.OpenTelemetry.MetricProducers
{
    public interface IMessageBusEndpointMetricProducer
    {
        void RecordPublishFailure(Type messageType);
    }
}
