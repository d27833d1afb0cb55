/*
 * Immutable flag; EndpointsModule registers one instance whose value is false.
 */
namespace Octopus.Core.Infrastructure.ServiceBus
{
    public class ServiceBusIsActive
    {
        public ServiceBusIsActive(bool value)
        {
            Value = value;
        }

        public bool Value { get; }
    }
}
