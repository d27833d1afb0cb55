/*
 * Answers a request for every connection agent registration, read through a read-only store and
 * returned as resources. The request carries no filter or paging, so the whole set is loaded in
 * one query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Orca;
using Octopus.Core.Orca.MessageContracts;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Orca
{
    public class ListConnectionAgentRegistrationsRequestHandler : IHandleRequest<ListConnectionAgentRegistrationsRequest, IList<ConnectionAgentRegistrationResource>>
    {
        readonly IReadOnlyDocumentStore<ConnectionAgentRegistration, ConnectionAgentRegistrationId> connectionAgentStore;

        public ListConnectionAgentRegistrationsRequestHandler(
            IReadOnlyDocumentStore<ConnectionAgentRegistration, ConnectionAgentRegistrationId> connectionAgentStore)
        {
            this.connectionAgentStore = connectionAgentStore;
        }

        public async Task<IList<ConnectionAgentRegistrationResource>> Handle(ListConnectionAgentRegistrationsRequest request, CancellationToken cancellationToken)
        {
            // Sorting by Id gives the list a stable order between calls, and each entity is mapped
            // with the same ConnectionAgentRegistrationResource.From used when an agent is
            // created.
            return await connectionAgentStore.Query().OrderBy(a => a.Id).Select(a => ConnectionAgentRegistrationResource.From(a)).ToListAsync(cancellationToken);
        }
    }
}
