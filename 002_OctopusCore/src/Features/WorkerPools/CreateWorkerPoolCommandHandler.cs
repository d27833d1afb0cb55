/*
 * Creates a worker pool from a create command and returns its resource. Handle maps the command to
 * a new static or dynamic pool, clears the default flag on existing default pools when the new one
 * is default, then stores it. MapToNew normalises the inputs: it trims the name and description,
 * derives a slug if none was given and replaces a non-positive sort order. For dynamic pools, the
 * worker type must match one listed by the dynamic worker type service.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.DynamicWorkerPool;
using Octopus.Core.Extensions;
using Octopus.Core.Features.WorkerPools.Mapping;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.WorkerPools;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Slugs;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.WorkerPools;

namespace Octopus.Core.Features.WorkerPools;

public class CreateWorkerPoolCommandHandler : IHandleCommand<CreateWorkerPoolCommand, CreateWorkerPoolResponse>
{
    readonly IDocumentStore<WorkerPool, string> workerPoolStore;
    readonly ISlugProvider<WorkerPool, string> workerPoolSlugProvider;
    readonly IIdAllocator idAllocator;
    readonly IDynamicWorkerTypeService dynamicWorkerTypeService;

    public CreateWorkerPoolCommandHandler(
        IDocumentStore<WorkerPool, string> workerPoolStore,
        ISlugProvider<WorkerPool, string> workerPoolSlugProvider,
        IIdAllocator idAllocator,
        IDynamicWorkerTypeService dynamicWorkerTypeService)
    {
        this.workerPoolStore = workerPoolStore;
        this.workerPoolSlugProvider = workerPoolSlugProvider;
        this.dynamicWorkerTypeService = dynamicWorkerTypeService;
        this.idAllocator = idAllocator;
    }

    /// <summary>
    /// Clearing the other defaults happens before Add, so the query in
    /// OnlyOneDefaultWorkerCanExistInSpace cannot return the new pool and unset its own flag.
    /// </summary>
    public async Task<CreateWorkerPoolResponse> Handle(CreateWorkerPoolCommand command, CancellationToken cancellationToken)
    {
        var model = await MapToNew(command, cancellationToken);
        await OnlyOneDefaultWorkerCanExistInSpace(model, cancellationToken);
        await workerPoolStore.Add(model, cancellationToken);
        return new(model.ToWorkerPoolResource());
    }

    async Task<WorkerPool> MapToNew(CreateWorkerPoolCommand command, CancellationToken cancellationToken)
    {
        var name = command.Name.Trim();
        
        var workerPoolId = await idAllocator.AllocateIdAsync<WorkerPool, string>(cancellationToken);
        
        // An explicit slug is used as given; otherwise one is derived from the name within the
        // command's space.
        var slug = command.Slug ?? await workerPoolSlugProvider.DeriveSlugFromName(command.Name, SlugScoping.ForSpace<WorkerPool>(command.SpaceId), cancellationToken);
        // Null or empty descriptions become string.Empty, so the stored pool never holds a null
        // description.
        var description = !string.IsNullOrEmpty(command.Description) ? command.Description.Trim() : string.Empty;
        var sortOrder = await CorrectSortOrderIfBelowZero(command.SortOrder, cancellationToken);

        // A WorkerPoolType other than the two handled values throws a DomainException, and nothing
        // is stored.
        return command.WorkerPoolType switch
        {
            WorkerPoolType.StaticWorkerPool => new StaticWorkerPool(workerPoolId, command.SpaceId, name, slug, description, command.IsDefault, sortOrder),
            WorkerPoolType.DynamicWorkerPool => await CreateDynamicWorkerPool(name, command.SpaceId, command.WorkerType ?? string.Empty, slug, description, command.IsDefault, sortOrder, cancellationToken),
            _ => throw new DomainException($"Failed to map WorkerPoolType: {command.WorkerPoolType}")
        };
    }

    /// <summary>
    /// Trims the worker type, checks it against the available types, then builds the dynamic pool
    /// with the id allocated here.
    /// </summary>
    async Task<WorkerPool> CreateDynamicWorkerPool(
        string name,
        SpaceId spaceId,
        string workerType,
        string slug,
        string description,
        bool isDefault,
        int sortOrder,
        CancellationToken cancellationToken)
    {
        workerType = workerType.Trim();

        await AssertWorkerTypeIsValid(workerType, cancellationToken);
        
        var workerPoolId = await idAllocator.AllocateIdAsync<WorkerPool, string>(cancellationToken);
        
        return new global::Octopus.Core.Model.WorkerPools.DynamicWorkerPool(workerPoolId, spaceId, name, slug, description, workerType, isDefault, sortOrder);
    }

    async Task AssertWorkerTypeIsValid(string workerType, CancellationToken cancellationToken)
    {
        var workerTypes = await dynamicWorkerTypeService.GetWorkerTypes(cancellationToken);

        // The match is exact string equality on each type's Type value, after trimming the input
        // only.
        if (!workerTypes.Select(w => w.Type).Contains(workerType))
        {
            throw new DomainException("The worker image specified does not exist.");
        }
    }

    /// <summary>
    /// Despite the name, zero is replaced too: only values above zero are kept. For example, a sort
    /// order of 0 with 4 stored pools becomes 4.
    /// </summary>
    async ValueTask<int> CorrectSortOrderIfBelowZero(int sortOrder, CancellationToken cancellationToken)
    {
        if (sortOrder > 0) return sortOrder;
        var countOfWorkerPools = await workerPoolStore.Query().CountAsync(cancellationToken);
        return countOfWorkerPools;
    }

    async Task OnlyOneDefaultWorkerCanExistInSpace(WorkerPool model, CancellationToken cancellationToken)
    {
        // Non-default pools skip the query entirely.
        if (!model.IsDefault) return;
        var defaultWorkerPools = await workerPoolStore.Query()
            .Where(wp => wp.IsDefault)
            .ToListAsync(cancellationToken);

        // Each existing default pool is updated on its own, one store call per pool.
        foreach (var workerPool in defaultWorkerPools)
        {
            workerPool.ChangeIsDefault(false);
            await workerPoolStore.Update(workerPool, cancellationToken);
        }
    }
}
