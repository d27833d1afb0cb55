/*
 * Returns the event agents as a name-sorted JSON list with an OK status, and requires no
 * action-level permission. The agents are worked out inside a store transaction. That transaction
 * is disposed before the registered response is built.
 */
using System.Collections.Generic;
using System.Linq;
using Nancy;
using Octopus.Core.Features.Events;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions
{
    public class ListEventAgentsResponder : CustomQueryResponder<ListEventAgentsResponder>
    {
        private static readonly OctopusJsonRegistration<IEnumerable<EventAgentResource>> resultRegistration
            = RegisterReturnedResponse<IEnumerable<EventAgentResource>>(HttpStatusCode.OK);
        
        private readonly IOctopusRelationalStore store;

        public ListEventAgentsResponder(IOctopusRelationalStore store)
        {
            this.store = store;
        }
        
        protected override Permission ActionLevelPermission => Permission.None;

        protected override IResponseProvider ExecuteRegistered()
        {
            var eventAgentResources = new List<EventAgentResource>();
            using (var transaction = store.BeginTransaction())
            {
                // ToList materialises the agents inside the using block, so nothing is enumerated
                // after the transaction closes.
                eventAgentResources = EventsQuery.DetermineEventAgents(transaction).OrderBy(x => x.Name).ToList();
            }

            return resultRegistration.ReturnOctopusJson(this, eventAgentResources);
        }
    }
}
