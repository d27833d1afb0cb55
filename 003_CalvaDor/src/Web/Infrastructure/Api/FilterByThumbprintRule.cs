/*
 * Narrows a list of machine resource and model pairs, in place, to those whose Tentacle endpoint
 * thumbprint matches the request's thumbprint query value. Without that value the list is
 * untouched. Once it is given, machines with any other endpoint type are removed, and thumbprints
 * are compared case-sensitively.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.Machines;
using Octopus.Core.Resources;
using Octopus.Core.Resources.Endpoints;

namespace CalvaDor.Web.Infrastructure.Api
{
    public class FilterByThumbprintRule<TMachine, TMachineResource> : IFilterListRule<TMachineResource, TMachine> 
        where TMachine : Machine 
        where TMachineResource : MachineResource
    {
        public string Description => "Filter machines by thumbprint";

        public void Filter(IList<Tuple<TMachineResource, TMachine>> machines, ISpecialRuleContext context)
        {
            var thumbprint = context.Request.Query.thumbprint;
            if (thumbprint == null)
            {
                return;
            }
            
            // Iterating a reversed, buffered copy lets entries be removed from the list during the
            // loop.
            foreach (var item in machines.Reverse())
            {
                var tentacleTarget = item.Item1.Endpoint as TentacleEndpointResource;
                if (tentacleTarget != null && tentacleTarget.Thumbprint.Equals(thumbprint, StringComparison.Ordinal))
                {
                    continue;
                }

                machines.Remove(item);
            }
        }
    }
}
