/*
 * Creates the default archive limit configuration record when none is stored yet, inside one
 * read-committed transaction opened by the store. It runs as one step of startup initialization
 * and leaves an existing record untouched.
 */
using Octopus.Core.RelationalStorage;
using Serilog;

namespace Octopus.Core.Initialization.BuiltIn;
using Octopus.Core.Configuration;
using System.Data;
using System.Threading;
using System.Threading.Tasks;

public class ArchiveLimitConfigurationInitializer : IInitializeRelationalStore
{
    private readonly ILogger logger;

    public ArchiveLimitConfigurationInitializer(ILogger logger)
    {
        this.logger = logger;
    }

    public async ValueTask Initialize(IRawRelationalStore store, CancellationToken cancellationToken)
    {
        using var transaction = await store.BeginTransactionAsync(nameof(ArchiveLimitConfigurationInitializer), cancellationToken, IsolationLevel.ReadCommitted);
        
        var archiveLimitConfig = await transaction.LoadAsync<ArchiveLimitConfiguration>(ArchiveLimitConfigurationStore.SingletonId, cancellationToken);

        // An existing record ends the method without a commit; the transaction has only read, so
        // disposing it writes nothing.
        if (archiveLimitConfig != null)
            return;
        
        logger.Information("Creating default archive limit settings");
        archiveLimitConfig = new ArchiveLimitConfiguration();
        await transaction.InsertAsync(archiveLimitConfig, cancellationToken);

        await transaction.CommitAsync(cancellationToken);
    }
}
