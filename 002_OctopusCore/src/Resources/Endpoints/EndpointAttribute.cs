/*
 * Class or field attribute naming an endpoint type, which EndpointExtensions reads back.
 */
using System;

namespace Octopus.Core.Resources.Endpoints
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Field)]
    public class EndpointAttribute : Attribute
    {
        public EndpointAttribute(Type endpoint)
        {
            Endpoint = endpoint;
        }
        
        public Type Endpoint { get; }
    }
}
