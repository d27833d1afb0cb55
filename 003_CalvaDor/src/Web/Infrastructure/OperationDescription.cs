/*
 * Pairs a route and an HTTP method with a factory that creates the response descriptor for that
 * operation.
 */
using System;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Infrastructure
{
    public class OperationDescription
    {
        public string Route { get; set; }
        public string Method { get; set; }

        public Func<IResponseDescriptor> ResponseDescriptorFactory { get; set; }
    }
}
