/*
 * Deletes a space through a three-argument Delete overload. The two entry points differ only in
 * the query executor they pass to it: Delete uses the injected executor as it is, while
 * ForceDelete switches it to run as a user with all permissions.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Model.Events;
using Octopus.Core.RelationalStorage;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Spaces
{
    public partial class SpaceDeleter : ISpaceDeleter
    {
        readonly IEventStore eventStore;
        readonly IDomainEventBroker domainEventBroker;
        readonly IOctopusQueryExecutor queryExecutor;

        public SpaceDeleter(IEventStore eventStore, IDomainEventBroker domainEventBroker, IOctopusQueryExecutor queryExecutor)
        {
            this.eventStore = eventStore;
            this.domainEventBroker = domainEventBroker;
            this.queryExecutor = queryExecutor;
        }

        public async Task Delete(SpaceId spaceId, CancellationToken cancellationToken)
        {
            await Delete(spaceId, queryExecutor, cancellationToken);
        }

        public async Task ForceDelete(SpaceId spaceId, CancellationToken cancellationToken)
        {
            // ForceDelete follows the same path as Delete, so any difference in what gets removed
            // comes only from the executor's permissions.
            await Delete(spaceId, queryExecutor.AsUserWithAllPermissions(), cancellationToken);
        }
    }
}
