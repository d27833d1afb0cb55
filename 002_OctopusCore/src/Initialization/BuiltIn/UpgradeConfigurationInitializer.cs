/*
 * Seeds the singleton upgrade configuration on first startup with checking and statistics both
 * switched on, and leaves any stored configuration unchanged.
 */
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Configuration.Upgrade;
using Octopus.Core.RelationalStorage;
using Serilog;

namespace Octopus.Core.Initialization.BuiltIn;

public class UpgradeConfigurationInitializer : IInitializeRelationalStore
{
    readonly ILogger logger;

    public UpgradeConfigurationInitializer(ILogger logger)
    {
        this.logger = logger;
    }

    public async ValueTask Initialize(IRawRelationalStore store, CancellationToken cancellationToken)
    {
        using var transaction = await store.BeginTransactionAsync(nameof(UpgradeConfigurationInitializer), cancellationToken, IsolationLevel.ReadCommitted);
        // The row is loaded by SingletonId in a read-committed transaction; a non-null result
        // means the settings already exist, so they are kept.
        var result = await transaction.LoadAsync<UpgradeConfiguration>(UpgradeConfiguration.SingletonId, cancellationToken);

        if (result != null)
        {
            return;
        }

        logger.Information("Creating default upgrade mode configuration");
        result = new UpgradeConfiguration();

        // Both flags are set to true through their Change methods before the insert, so a fresh
        // install starts with checking and statistics enabled, whatever the constructor sets.
        result.ChangeAllowChecking(true);
        result.ChangeIncludeStatistics(true);

        // The insert comes before the commit, so nothing is stored if either call throws.
        await transaction.InsertAsync(result, cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }
}
