/*
 * Inserts a default ServerTaskRetentionConfiguration the first time the store is initialized.
 * Later runs do nothing once a record with id "servertaskretention" exists.
 */
using Octopus.Core.Model.Configuration;
using Octopus.Core.RelationalStorage;
using Serilog;
using System.Data;
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Initialization.BuiltIn;

public class ServerTaskRetentionConfigurationInitializer : IInitializeRelationalStore
{
    readonly ILogger logger;

    public ServerTaskRetentionConfigurationInitializer(ILogger logger)
    {
        this.logger = logger;
    }

    public async ValueTask Initialize(IRawRelationalStore store, CancellationToken cancellationToken)
    {
        using var transaction = await store.BeginTransactionAsync(nameof(ServerTaskRetentionConfigurationInitializer), cancellationToken, IsolationLevel.ReadCommitted);
        // The existence check loads by a literal id, so the inserted default must carry this same
        // id for later runs to find it.
        var result = await transaction.LoadAsync<ServerTaskRetentionConfiguration>("servertaskretention", cancellationToken);

        if (result != null)
        {
            return;
        }

        logger.Information("Creating default server task retention configuration");
        // The record is created with constructor defaults only, and the commit that follows
        // persists the insert.
        await transaction.InsertAsync(new ServerTaskRetentionConfiguration(), cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }
}
