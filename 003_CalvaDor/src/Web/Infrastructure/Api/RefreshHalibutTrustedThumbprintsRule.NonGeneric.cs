/*
 * List filter rule for machines that collects the thumbprints of polling tentacle endpoints in the
 * listed machines. It passes them to the polling endpoint distributor to reconfigure if any is
 * missing, and leaves the list itself unchanged.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Resources;
using Octopus.Core.Resources.Endpoints;
using CalvaDor.Communications;

namespace CalvaDor.Web.Infrastructure.Api
{
    public class RefreshHalibutTrustedThumbprintsRule : IFilterListRule<MachineResource>
    {
        public string Description
        {
            get { return "If we've loaded a machine with an untrusted thumbprint, reload the Halibut configuration. In a HA scenario, the tentacle will call the list machine endpoint in the poll-server command, triggering a reload of the thumbprints here."; }
        }

        public IPollingEndpointDistributor PollingEndpointDistributor { get; set; }

        public void Filter(IList<MachineResource> machines, ISpecialRuleContext context)
        {
            // OfType skips machines with other endpoint types; the thumbprints are passed as a
            // deferred query, not a materialized list.
            var thumbprints = machines.Select(x => x.Endpoint).OfType<PollingTentacleEndpointResource>().Select(x => x.Thumbprint);
            PollingEndpointDistributor.ReconfigureIfMissingThumbprint(thumbprints);
        }
    }
}
