/*
 * Reorders all worker pools so that each pool's SortOrder equals its position in the command's ID
 * list, writing only the pools whose order changes.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.WorkerPools.MessageContracts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.WorkerPools;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.WorkerPools
{
    public class SortWorkerPoolsCommandHandler : IHandleCommand<SortWorkerPoolsCommand, SortWorkerPoolsResponse>
    {
        private readonly IDocumentStore<WorkerPool, string> workerPoolDocumentStore;

        public SortWorkerPoolsCommandHandler(IDocumentStore<WorkerPool, string> workerPoolDocumentStore)
        {
            this.workerPoolDocumentStore = workerPoolDocumentStore;
        }

        public async Task<SortWorkerPoolsResponse> Handle(SortWorkerPoolsCommand command, CancellationToken cancellationToken)
        {
            var availableWorkerPools = await workerPoolDocumentStore
                .WithFullTableCache()
                .Query()
                .ToListAsync(cancellationToken);

            // Each pool's index in this array becomes its sort order. With IDs [B, A], B gets 0
            // and A gets 1. If an ID appears twice, IndexOf picks its first position, and IDs that
            // match no pool are ignored.
            string[] ids = command.WorkerPoolIds.Select(w => w.Value).ToArray();

            foreach (var workerPool in availableWorkerPools)
            {
                var sortOrder = Array.IndexOf(ids, workerPool.Id);
                // Every stored pool must appear in the list; any pool that is missing throws a
                // DomainException.
                if (sortOrder < 0)
                    throw new DomainException("The sort order for one or more worker pools was not specified; an item may have been added recently by another user. Please try again.");

                if (workerPool.SortOrder != sortOrder)
                {
                    // The change is applied to a copy fetched with GetAsync rather than to the
                    // instance returned by the full-table-cache query.
                    var workerPoolFromDb = await workerPoolDocumentStore.GetAsync(workerPool.Id, cancellationToken);
                    workerPoolFromDb.ChangeSortOrder(sortOrder);
                    await workerPoolDocumentStore.Update(workerPoolFromDb, cancellationToken);
                }
            }

            return new SortWorkerPoolsResponse();
        }
    }
}
