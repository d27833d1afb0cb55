/*
 * Seeds the singleton server configuration on first startup. It loads the row by SingletonId in a
 * read-committed transaction and leaves an existing row untouched; otherwise it inserts a new one
 * and commits.
 */
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Configuration.Server;
using Octopus.Core.RelationalStorage;
using Serilog;

namespace Octopus.Core.Initialization.BuiltIn;

public class ServerConfigurationInitializer : IInitializeRelationalStore
{
    readonly ILogger logger;

    public ServerConfigurationInitializer(ILogger logger)
    {
        this.logger = logger;
    }

    public async ValueTask Initialize(IRawRelationalStore store, CancellationToken cancellationToken)
    {
        using var transaction = await store.BeginTransactionAsync(nameof(ScheduleConfigurationInitializer), cancellationToken, IsolationLevel.ReadCommitted);
        // Returning early skips the commit, so the transaction is only disposed.
        var result = await transaction.LoadAsync<ServerConfiguration>(ServerConfiguration.SingletonId, cancellationToken);

        if (result != null)
        {
            return;
        }

        logger.Information("Creating default server configuration");
        result = new ServerConfiguration();

        // The server URI is set to an empty string through ChangeServerUri before the insert,
        // instead of keeping the constructor's value.
        result.ChangeServerUri(string.Empty);
        await transaction.InsertAsync(result, cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }
}
