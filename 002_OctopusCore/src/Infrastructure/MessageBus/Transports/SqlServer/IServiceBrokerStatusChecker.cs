/*
 * Reports whether Service Broker is enabled; the Pure attribute tells callers the call has no side
 * effects.
 */
using JetBrains.Annotations;

namespace Octopus.Core.Infrastructure.MessageBus.Transports.SqlServer
{
    public interface IServiceBrokerStatusChecker
    {
        [Pure]
        bool IsServiceBrokerEnabled();
    }
}
