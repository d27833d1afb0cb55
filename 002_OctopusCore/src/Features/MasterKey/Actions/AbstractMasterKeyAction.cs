using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model;
using Octopus.Core.Model.Accounts.Spaces;
using Octopus.Core.Model.Certificates;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Persistence.Database;
using Octopus.Core.Persistence.Database.EntityFramework;
using Octopus.Data.Model;
using CalvaDor.Extensibility.MasterKey;
using Serilog;

namespace Octopus.Core.Features.MasterKey.Actions;

/// <summary>
/// General handling for sensitive properties - models stored as a single row/document id rather than a collection, i.e. <see cref="TenantConnectConfiguration"/>
/// </summary>
public abstract class AbstractMasterKeyAction<TModel, TKey> : IMasterKeyAction where TModel : class, IId<TKey>
{
    protected readonly IMasterKeyTransactionProvider TransactionProvider;
    readonly IRawEventStore eventStore;

    protected AbstractMasterKeyAction(IMasterKeyTransactionProvider transactionProvider,
        IRawEventStore eventStore,
        ILogger logger)
    {
        TransactionProvider = transactionProvider;
        this.eventStore = eventStore;
        Logger = logger;
    }

    protected ILogger Logger { get; }

    protected virtual bool ShouldHandle(TModel model)
    {
        return true;
    }

    protected virtual void DoRotate(TModel model)
    {
    }

    protected virtual void DoReset(TModel model)
    {
    }

    public virtual async Task<MasterKeyActionResult> Rotate(CancellationToken cancellationToken)
    {
        return await Handle(true, cancellationToken);
    }

    public virtual async Task<MasterKeyActionResult> Reset(CancellationToken cancellationToken)
    {
        return await Handle(false, cancellationToken);
    }

    protected virtual async Task<(int count, IEnumerable<TModel> models)> GetCountAndStream(OctopusDbContext dbContext, CancellationToken cancellationToken)
    {
        // The count and the stream are separate queries, so the total is only a progress estimate
        // if rows change in between.
        var sensitiveSet = dbContext.Set<TModel>().UseQuerySplittingBehaviorForAggregate();
        var total = await sensitiveSet.CountAsync(cancellationToken);
        var models = sensitiveSet
            .AsNoTracking()
            .OrderBy(x => x.Id).AsEnumerable();
        return (total, models);
    }

    async Task<MasterKeyActionResult> Handle(bool rotate, CancellationToken cancellationToken)
    {
        var modelType = typeof(TModel);
        Logger.Information("Checking {Name}...", modelType.Name);

        // Rows are read through the read transaction but saved through the write transaction, so
        // each model is attached to the write context by Entry below.
        var (total, models) = await GetCountAndStream(TransactionProvider.ReadTransaction.DbContext, cancellationToken);

        var count = 0;
        var result = new MasterKeyActionResult(typeof(TModel), total);

        foreach (var model in models)
        {
            cancellationToken.ThrowIfCancellationRequested();

            count++;
            Logger.Debug("Checking {Name} with Id {ModelId}", model.GetType().Name, model.Id);

            if (ShouldHandle(model))
            {
                if (rotate)
                {
                    DoRotate(model);
                }
                else
                {
                    // Each scrubbed model gets its own audit event, written in the write
                    // transaction.
                    DoReset(model);

                    var mayHaveSpace = model as IMayHaveSpace;
                    await eventStore.StoreAsync(
                        TransactionProvider.WriteTransaction,
                        new EventBuilder(EventCategory.Modified, mayHaveSpace?.SpaceId)
                            .Append("Scrubbed sensitive values")
                            .ForModel(model),
                        cancellationToken);
                }

                // All sensitive attached aggregates must be added so that
                // replacing the backing field will be picked up by the transaction as a modification.
                // Without this, replacing an aggregate's backing field `MyValue` with a new string in the JSON blob is not treated as a change
                // This is because when the value is retrieved by GetAggregateEntities it will be the existing (pre-updated) record
                // not the newly modified (because the backing field change happens after the value has been retrieved)

                var row = TransactionProvider.WriteTransaction.DbContext.Entry(model);

                var aggregates = row.GetAggregateEntities(loadedOnly: false);

                // Force the changes to be written
                foreach (var aggregate in aggregates)
                {
                    // Marking each aggregate as modified makes the re-encrypted values be written
                    // even when change tracking sees no difference.
                    aggregate.State = Microsoft.EntityFrameworkCore.EntityState.Modified;
                }

                await TransactionProvider.WriteTransaction.DbContext.SaveChangesAsync(cancellationToken);

                result.WithDocument<TModel, TKey>(model);

                // The counter includes skipped models, but a progress line only appears when the
                // thousandth model is also handled.
                if (count % 1000 == 0)
                {
                    Logger.Information("Processing {Name} - ({CurrentCount} of {TotalCount})", modelType.Name, count, total);
                }

                // Clearing the tracker after each save keeps the write context from growing over a
                // large table and stops stale entries being saved again.
                TransactionProvider.WriteTransaction.DbContext.ChangeTracker.Clear();
            }
        }

        return result;
    }
}
