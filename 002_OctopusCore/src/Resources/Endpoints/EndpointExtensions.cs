/*
 * Finds the endpoint type for an endpoint resource by reading EndpointAttribute from the
 * resource's class. For a CommunicationStyle, it first gets the resource class through
 * GetEndpointResourceType and then reads the attribute from that class.
 */
using System;
using System.Linq;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts.Features.Machines;

namespace Octopus.Core.Resources.Endpoints
{
    public static class EndpointExtensions
    {
        public static Type GetEndpointType(this EndpointResource endpointResource)
        {
            // Uses the runtime type, and base classes are not searched, so each subclass needs its
            // own attribute.
            return GetEndpointType(endpointResource.GetType());
        }

        public static Type GetEndpointType(this CommunicationStyle communicationStyle)
        {
            var resourceType = communicationStyle.GetEndpointResourceType();

            return GetEndpointType(resourceType);
        }

        private static Type GetEndpointType(Type endpointResourceType)
        {
            var attribute = endpointResourceType.GetCustomAttributes(typeof(EndpointAttribute), false).FirstOrDefault();

            // Only the first EndpointAttribute found is used.
            return attribute
                .Map(attributes => (EndpointAttribute)attributes)
                .Map(attributes => attributes.Endpoint);
        }
    }
}
