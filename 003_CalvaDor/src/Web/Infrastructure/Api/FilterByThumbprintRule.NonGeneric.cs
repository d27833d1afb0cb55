/*
 * Keeps only the machines whose Tentacle endpoint thumbprint exactly matches the thumbprint query
 * value, and leaves the list as it is when no such value is given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Resources;
using Octopus.Core.Resources.Endpoints;

namespace CalvaDor.Web.Infrastructure.Api
{
    public class FilterByThumbprintRule: IFilterListRule<MachineResource>
    {
        public string Description => "Filter machines by thumbprint";
        
        public void Filter(IList<MachineResource> machines, ISpecialRuleContext context)
        {
            var thumbprint = context.Request.Query.thumbprint;
            if (thumbprint == null)
                return;

            foreach (var m in ((IEnumerable<MachineResource>) machines).Reverse())
            {
                var tentacleEndpoint = m.Endpoint as TentacleEndpointResource;

                // Machines with any other endpoint type are removed as well, and the ordinal
                // comparison treats a difference in letter case as a mismatch.
                if (tentacleEndpoint == null || !tentacleEndpoint.Thumbprint.Equals(thumbprint, StringComparison.Ordinal))
                    machines.Remove(m);
            }
        }
    }
}
