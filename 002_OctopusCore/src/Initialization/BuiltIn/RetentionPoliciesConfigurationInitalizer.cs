/*
 * Seeds the default retention policies settings on first start. Inside a read-committed
 * transaction it loads the singleton record by the store's fixed id and, only when none exists,
 * inserts a default-constructed one and commits.
 */
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Configuration;
using Octopus.Core.RelationalStorage;
using Serilog;

namespace Octopus.Core.Initialization.BuiltIn;

public class RetentionPoliciesConfigurationInitalizer : IInitializeRelationalStore
{
    private readonly ILogger logger;

    public RetentionPoliciesConfigurationInitalizer(ILogger logger)
    {
        this.logger = logger;
    }

    public async ValueTask Initialize(IRawRelationalStore store, CancellationToken cancellationToken)
    {
        using var transaction = await store.BeginTransactionAsync(nameof(RetentionPoliciesConfigurationInitalizer), cancellationToken, IsolationLevel.ReadCommitted);
        // The id comes from RetentionPoliciesConfigurationStore, so this check and that store look
        // up the same record.
        var config = await transaction.LoadAsync<RetentionPoliciesConfiguration>(RetentionPoliciesConfigurationStore.SingletonId, cancellationToken);
        if (config != null)
        {
            // An existing record returns early without a commit, so retention settings changed
            // later survive every restart.
            return;
        }

        logger.Information("Creating default retention policies settings");

        config = new RetentionPoliciesConfiguration();
        await transaction.InsertAsync(config, cancellationToken);
        // The commit is reached only after the default record has been inserted.
        await transaction.CommitAsync(cancellationToken);
    }
}
