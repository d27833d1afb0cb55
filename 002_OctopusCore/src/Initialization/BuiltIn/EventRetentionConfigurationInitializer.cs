/*
 * Seeds the default event retention settings on first start. Inside a read-committed transaction
 * it loads the singleton record by its fixed id and, only when none exists, inserts a
 * default-constructed one and commits.
 */
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Configuration;
using Octopus.Core.RelationalStorage;
using Serilog;

namespace Octopus.Core.Initialization.BuiltIn;

public class EventRetentionConfigurationInitializer : IInitializeRelationalStore
{
    private readonly ILogger logger;

    public EventRetentionConfigurationInitializer(ILogger logger)
    {
        this.logger = logger;
    }

    public async ValueTask Initialize(IRawRelationalStore store, CancellationToken cancellationToken)
    {
        using var transaction = await store.BeginTransactionAsync(nameof(EventRetentionConfigurationInitializer), cancellationToken, IsolationLevel.ReadCommitted);
        var config = await transaction.LoadAsync<EventRetentionConfiguration>(EventRetentionConfigurationStore.SingletonId, cancellationToken);
        // An existing record returns early without a commit, whatever its settings, so values
        // edited later survive restarts.
        if (config != null)
        {
            return;
        }

        logger.Information("Creating default event retention settings");

        config = new EventRetentionConfiguration();
        await transaction.InsertAsync(config, cancellationToken);
        // The commit is reached only on the insert path, once the default record has been added.
        await transaction.CommitAsync(cancellationToken);
    }
}
