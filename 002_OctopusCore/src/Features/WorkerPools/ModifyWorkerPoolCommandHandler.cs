/*
 * Applies a ModifyWorkerPoolCommand to a stored worker pool: it loads the pool by ID, keeps a
 * default pool from losing its default flag, clears the flag on other pools when this one becomes
 * default, copies the command's fields onto the pool and saves it. A worker type change reaches
 * only dynamic pools and is checked against the types the dynamic worker type service reports. The
 * saved pool is mapped back to a resource for the response.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.DynamicWorkerPool;
using Octopus.Core.Extensions;
using Octopus.Core.Features.WorkerPools.MessageContracts;
using Octopus.Core.Features.WorkerPools.Mapping;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.WorkerPools;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.WorkerPools
{
    public class ModifyWorkerPoolCommandHandler : IHandleCommand<ModifyWorkerPoolCommand, ModifyWorkerPoolResponse>
    {
        private readonly IDocumentStore<WorkerPool, string> workerPoolStore;
        private readonly IDynamicWorkerTypeService dynamicWorkerTypeService;

        public ModifyWorkerPoolCommandHandler(IDocumentStore<WorkerPool, string> workerPoolStore, IDynamicWorkerTypeService dynamicWorkerTypeService)
        {
            this.workerPoolStore = workerPoolStore;
            this.dynamicWorkerTypeService = dynamicWorkerTypeService;
        }

        public async Task<ModifyWorkerPoolResponse> Handle(ModifyWorkerPoolCommand command, CancellationToken cancellationToken)
        {
            var workerPool = await workerPoolStore.GetAsync(command.Id.Value, cancellationToken);

            // The default flag is settled before the update. Unsetting it on the current default
            // is refused. For example, with A as the default, making B the default first clears A
            // and then saves B with IsDefault true. A non-default pool that stays non-default
            // touches no other pool.
            if (workerPool.IsDefault)
            {
                if (!command.IsDefault)
                    throw new DomainException("There must be a default worker pool. To change the default, set a different worker pool as the default.");
            }
            else if (command.IsDefault)
            {
                await SetAllOtherPoolsToNotDefault(workerPool.Id, cancellationToken);
            }

            await MapCommandToWorkerPool(command, workerPool, cancellationToken);
            await workerPoolStore.Update(workerPool, cancellationToken);

            return new ModifyWorkerPoolResponse(workerPool.ToWorkerPoolResource());
        }

        private async Task SetAllOtherPoolsToNotDefault(string defaultPoolId, CancellationToken cancellationToken)
        {
            // Loads every pool currently flagged as default and clears all but the one being
            // promoted, so only the promoted pool remains default once Handle saves it.
            var defaultWorkerPools = await workerPoolStore.Query().Where(p => p.IsDefault).ToListAsync(cancellationToken);
            var oldDefaultPools = defaultWorkerPools.Where(p => p.Id != defaultPoolId);
            foreach (var oldDefaultPool in oldDefaultPools)
            {
                oldDefaultPool.ChangeIsDefault(false);
                await workerPoolStore.Update(oldDefaultPool, cancellationToken);
            }
        }

        private async Task MapCommandToWorkerPool(ModifyWorkerPoolCommand command, WorkerPool workerPool, CancellationToken cancellationToken)
        {
            workerPool.ChangeName(command.Name);
            workerPool.ChangeDescription(command.Description);
            workerPool.ChangeIsDefault(command.IsDefault);
            workerPool.ChangeSlug(command.Slug);

            // A null WorkerType leaves the current type unchanged, and for non-dynamic pools the
            // value is ignored entirely.
            if (workerPool is Model.WorkerPools.DynamicWorkerPool dynamicPool && command.WorkerType is not null)
            {
                var workerType = command.WorkerType.Trim();

                await AssertWorkerTypeIsValid(workerType, cancellationToken);

                dynamicPool.ChangeWorkerType(workerType);
            }
        }

        private async Task AssertWorkerTypeIsValid(string workerType, CancellationToken cancellationToken)
        {
            var availableWorkerTypes = await dynamicWorkerTypeService.GetWorkerTypes(cancellationToken);
            // The match is an ordinal, case-sensitive comparison against the trimmed value, so a
            // type that differs only in case is rejected.
            if (!availableWorkerTypes.Select(w => w.Type).Contains(workerType))
                throw new DomainException("The worker image specified does not exist.");
        }
    }
}
