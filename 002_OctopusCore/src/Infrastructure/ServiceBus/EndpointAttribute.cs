/*
 * Attribute for classes that records an endpoint name, stored exactly as given with no checking.
 */
using NServiceBus;
using Octopus.Core.ExecutionsV2.Infrastructure;

namespace Octopus.Core.Infrastructure.ServiceBus
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class EndpointAttribute : Attribute
    {
        public EndpointAttribute(string endpointName)
        {
            EndpointName = endpointName;
        }

        public string EndpointName { get; }
    }
}
