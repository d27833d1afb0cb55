/*
 * Ensures the singleton UpgradeAvailability record exists. When the load under
 * UpgradeAvailability.SingletonId in a read-committed transaction returns null, it inserts a
 * default-constructed record and commits.
 */
using Octopus.Core.Model.Installation;
using Octopus.Core.RelationalStorage;
using Serilog;
using System.Data;
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Initialization.BuiltIn;

public class UpgradeAvailabilityInitializer : IInitializeRelationalStore
{
    readonly ILogger logger;

    public UpgradeAvailabilityInitializer(ILogger logger)
    {
        this.logger = logger;
    }

    public async ValueTask Initialize(IRawRelationalStore store, CancellationToken cancellationToken)
    {
        using var transaction = await store.BeginTransactionAsync(nameof(UpgradeAvailabilityInitializer), cancellationToken, IsolationLevel.ReadCommitted);
        // Existing data is left untouched, and the transaction is disposed without a commit
        // because nothing was written.
        var result = await transaction.LoadAsync<UpgradeAvailability>(UpgradeAvailability.SingletonId, cancellationToken);
        if (result is not null)
        {
            return;
        }

        logger.Information("Creating default upgrade availability");

        result = new UpgradeAvailability();

        // The new record keeps its constructor defaults, and the commit makes the insert durable.
        await transaction.InsertAsync(result, cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }
}
