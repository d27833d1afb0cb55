/*
 * After a machine save commits, asks the polling endpoint distributor to reconfigure if the
 * machine uses a polling tentacle endpoint, so that the machine can connect to the server.
 */
using CalvaDor.Communications;
using CalvaDor.Web.Infrastructure.Api;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Resources;

namespace CalvaDor.Web.Api.Rules
{
    public class ReconfigureCommunicationsRule : PersistenceRule<Machine, MachineResource>
    {
        public IPollingEndpointDistributor Distribution { get; set; }
        public override string Description => "Communications will be reconfigured so that the machine can connect to the server.";

        protected override void AfterCommit(Machine model, MachineResource resource, ISpecialRuleContext context)
        {
            base.AfterCommit(model, resource, context);

            // Only polling endpoints trigger this; other endpoint types leave communications
            // unchanged.
            if (model.Endpoint is PollingTentacleEndpoint)
            {
                Distribution.Reconfigure();
            }
        }
    }
}
