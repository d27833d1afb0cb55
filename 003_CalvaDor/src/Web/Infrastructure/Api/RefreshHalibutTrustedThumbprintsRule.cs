/*
 * A list filter rule that, when machines are listed, takes the thumbprints of any polling tentacle
 * endpoints among them and hands them to the polling endpoint distributor, which reconfigures if
 * one is missing. Machines with other endpoint kinds are skipped, and the list itself is left
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.Machines;
using Octopus.Core.Resources;
using Octopus.Core.Resources.Endpoints;
using CalvaDor.Communications;

namespace CalvaDor.Web.Infrastructure.Api
{
    public class RefreshHalibutTrustedThumbprintsRule<TMachine, TMachineResource> : IFilterListRule<TMachineResource, TMachine> where TMachine : Machine where TMachineResource : MachineResource
    {
        public IPollingEndpointDistributor PollingEndpointDistributor { get; set; }

        public string Description
        {
            get
            {
                return
                    "If we've loaded a machine with an untrusted thumbprint, reload the Halibut configuration. In a " +
                    "HA scenario, the tentacle will call the list machine endpoint in the poll-server command, triggering " +
                    "a reload of the thumbprints here.";
            }
        }

        public void Filter(IList<Tuple<TMachineResource, TMachine>> machines, ISpecialRuleContext context)
        {
            // This query is lazy and is only enumerated when the distributor reads it. An empty
            // list, or one with no polling endpoints, yields no thumbprints.
            var thumbprints = machines
                .Select(x => x.Item1.Endpoint)
                .OfType<PollingTentacleEndpointResource>()
                .Select(x => x.Thumbprint);
            PollingEndpointDistributor.ReconfigureIfMissingThumbprint(thumbprints);
        }
    }
}
