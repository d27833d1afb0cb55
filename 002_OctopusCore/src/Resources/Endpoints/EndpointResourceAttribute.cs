/*
 * Class or field attribute naming an endpoint resource class, which GetEndpointResourceType reads
 * from CommunicationStyle members.
 */
using System;

namespace Octopus.Core.Resources.Endpoints
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Field)]
    public class EndpointResourceAttribute : Attribute
    {
        public EndpointResourceAttribute(Type endpointResource)
        {
            EndpointResource = endpointResource;
        }
        
        public Type EndpointResource { get; }
    }
}
