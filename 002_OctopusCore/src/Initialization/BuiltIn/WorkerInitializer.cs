/*
 * During relational-store initialization, turns a pair of stored settings, an external worker
 * address and a thumbprint, into a listening-tentacle worker in the default space. If either
 * setting is empty, absent or still the "not-set" placeholder, nothing happens. Otherwise the
 * worker is inserted in one transaction, unless a worker in that space already has the same URI.
 * Both settings are then removed and saved, whether or not anything was inserted.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Configuration;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Workers.MessageContracts;
using Octopus.Core.Model.Machines.Workers;
using Octopus.Core.Model.WorkerPools;
using Octopus.Core.Model.Policies;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.WorkerPools;
using Octopus.Shared.Util;

namespace Octopus.Core.Initialization.BuiltIn;

public class WorkerInitializer : IInitializeRelationalStore
{
    public const string ExternalWorkerAddressKey = "Octopus.ExternalWorker.Address";
    public const string ExternalWorkerThumbprintKey = "Octopus.ExternalWorker.Thumbprint";

    private readonly IWritableKeyValueStore settings;
    private readonly IIdAllocator idAllocator;

    public WorkerInitializer(IWritableKeyValueStore settings, IIdAllocator idAllocator)
    {
        this.settings = settings;
        this.idAllocator = idAllocator;
    }

    public async ValueTask Initialize(IRawRelationalStore store, CancellationToken cancellationToken)
    {
        // Using "not-set" as the fallback lets the same check reject both an absent key and the
        // placeholder.
        var uri = settings.Get(ExternalWorkerAddressKey, "not-set");
        var thumbprint = settings.Get(ExternalWorkerThumbprintKey, "not-set");

        if (string.IsNullOrEmpty(uri) || string.IsNullOrEmpty(thumbprint) || uri == "not-set" ||
            thumbprint == "not-set")
        {
            return;
        }

        // If AddWorkers throws, the settings are not removed and stay in place.
        await AddWorkers(store, uri, thumbprint, cancellationToken);

        settings.Remove(ExternalWorkerAddressKey);
        settings.Remove(ExternalWorkerThumbprintKey);
        settings.Save();
    }

    private async Task AddWorkers(IRawRelationalStore store, string uri, string thumbprint,
        CancellationToken cancellationToken)
    {
        // With no default space, the transaction is disposed uncommitted and nothing is written;
        // more than one default space makes SingleOrDefaultAsync throw.
        using var trn = await store.BeginTransactionAsync("WorkerInitializer", cancellationToken);
        var space = await trn.Query<Model.Spaces.Space>()
            .Where(s => s.IsDefault)
            .SingleOrDefaultAsync(cancellationToken);

        if (space is not null)
        {
            await AddWorkerToSpace(trn, space, uri, thumbprint, cancellationToken);
        }
    }

    private async Task AddWorkerToSpace(IRawRelationalTransaction trn, Model.Spaces.Space space, string uri,
        string thumbprint, CancellationToken cancellationToken)
    {
        var spaceId = space.Id.ToSpaceId();
        var existingWorkers = await trn.Query<Model.Machines.Workers.Worker>()
            .Where(w => w.SpaceId == spaceId)
            .ToListAsync(cancellationToken);

        // URIs are compared case-insensitively with each listening endpoint's original string;
        // workers with other endpoint types give null and never match.
        if (existingWorkers.FirstOrDefault(w =>
                uri.Equals((w.Endpoint as Model.Machines.Endpoints.ListeningTentacleEndpoint)?.Uri.OriginalString,
                    StringComparison.OrdinalIgnoreCase)) != null)
        {
            return;
        }

        // FirstAsync accepts several default pools, while the policy query below throws unless
        // exactly one default policy exists.
        var workerPool = await trn.Query<WorkerPool>()
            .FirstAsync(p => p.SpaceId == spaceId && p.IsDefault, cancellationToken);

        var machinePolicy = await trn.Query<MachinePolicy>()
            .SingleAsync(p => p.SpaceId == spaceId && p.IsDefault, cancellationToken);

        var name = $"External Worker {uri}";
        // The predicate tells the slug generator whether a worker in this space already has a
        // given name.
        var slug = SlugGenerator.GenerateSlug(name,
            n => trn.Query<Worker>().Any(w => w.SpaceId == spaceId && w.Name == n));
        var id = idAllocator.AllocateId<Worker, string>();

        var worker = new Worker(spaceId, id.ToWorkerId(), name, slug,
            new Model.Machines.Endpoints.ListeningTentacleEndpoint(uri, thumbprint));
        worker.ChangeMachinePolicy(machinePolicy.Id);
        worker.ChangeWorkerPoolIds([
            workerPool.Id.ToWorkerPoolId()
        ]);
        
        await trn.InsertAsync(worker, cancellationToken);
        await trn.CommitAsync(cancellationToken);
    }
}
