/*
 * Seeds the default maintenance mode configuration on first start. Inside a read-committed
 * transaction it loads the singleton record and, only when none exists, inserts a
 * default-constructed one and commits.
 */
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Maintenance;
using Octopus.Core.RelationalStorage;
using Serilog;

namespace Octopus.Core.Initialization.BuiltIn;

public class MaintenanceModeInitializer : IInitializeRelationalStore
{
    private readonly ILogger logger;

    public MaintenanceModeInitializer(ILogger logger)
    {
        this.logger = logger;
    }

    public async ValueTask Initialize(IRawRelationalStore store, CancellationToken cancellationToken)
    {
        using var transaction = await store.BeginTransactionAsync(nameof(MaintenanceModeInitializer), cancellationToken, IsolationLevel.ReadCommitted);
        var config = await transaction.LoadAsync<MaintenanceConfiguration>(MaintenanceConfiguration.SingletonId, cancellationToken);
        // Any existing record returns early without a commit, so a maintenance setting already
        // stored is never overwritten at startup.
        if (config != null)
        {
            return;
        }

        logger.Information("Creating default maintenance mode configuration");

        config = new MaintenanceConfiguration();
        await transaction.InsertAsync(config, cancellationToken);
        // The commit is reached only on the insert path.
        await transaction.CommitAsync(cancellationToken);
    }
}
