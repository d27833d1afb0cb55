/*
 * Answers a request for the list of event agents by asking the injected events query to determine
 * them through the injected query executor, then returning them sorted by name inside a response.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Events.MessageContracts;
using Octopus.Core.Model;
using Octopus.Core.Model.Events;
using Octopus.Core.RelationalStorage;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Events
{
    public class GetEventAgentsRequestHandler : IHandleRequest<GetEventAgentsRequest, GetEventAgentsResponse>
    {
        readonly IOctopusQueryExecutor queryExecutor;
        readonly IEventsQuery eventsQuery;

        public GetEventAgentsRequestHandler(IOctopusQueryExecutor queryExecutor, IEventsQuery eventsQuery)
        {
            this.queryExecutor = queryExecutor;
            this.eventsQuery = eventsQuery;
        }

        public async Task<GetEventAgentsResponse> Handle(GetEventAgentsRequest request, CancellationToken cancellationToken)
        {
            var eventAgents = await eventsQuery.DetermineEventAgents(queryExecutor, cancellationToken);
            // Sorting happens here in memory, so whatever order DetermineEventAgents yields does
            // not matter; OrderBy is stable, so agents with equal names keep that incoming order.
            var result = eventAgents.OrderBy(x => x.Name).ToList();
            return new GetEventAgentsResponse(result);
        }
    }
}
