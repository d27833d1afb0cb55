/*
 * Before a worker is stored, the rule vetoes the save unless the resource's endpoint is a Tentacle
 * or SSH endpoint resource.
 */
using Octopus.Core.Model.Machines.Workers;
using Octopus.Core.Resources;
using Octopus.Core.Resources.Endpoints;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    public class WorkersMustBeTentaclesOrSshRule : PersistenceRule<Worker, WorkerResource>
    {
        public override string Description => "Workers can only be Tentacles or SSH machines.";

        protected override void AfterMapBeforeStore(Worker model, WorkerResource resource, ISpecialRuleContext context)
        {
            var endpoint = resource.Endpoint;

            // A null endpoint matches neither type check and is vetoed.
            if (endpoint is TentacleEndpointResource || endpoint is SshEndpointResource)
            {
                return;
            }

            context.VetoResponse = ErrorResponse.BadRequest("Only tentacles and ssh machines can be workers.");
        }
    }
}
