/*
 * Seeds a default Let's Encrypt configuration on first start. Inside a read-committed transaction
 * it loads the singleton record and, only when none exists, inserts a default-constructed one and
 * commits.
 */
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.LetsEncrypt;
using Octopus.Core.RelationalStorage;
using Serilog;

namespace Octopus.Core.Initialization.BuiltIn;

public class LetsEncryptConfigurationInitializer : IInitializeRelationalStore
{
    private readonly ILogger logger;

    public LetsEncryptConfigurationInitializer(ILogger logger)
    {
        this.logger = logger;
    }

    public async ValueTask Initialize(IRawRelationalStore store, CancellationToken cancellationToken)
    {
        using var transaction = await store.BeginTransactionAsync(nameof(LetsEncryptConfigurationInitializer), cancellationToken, IsolationLevel.ReadCommitted);
        var config = await transaction.LoadAsync<LetsEncryptConfiguration>(LetsEncryptConfiguration.SingletonId, cancellationToken);
        if (config != null)
        {
            // Any stored configuration, enabled or not, makes the method return without writing or
            // committing.
            return;
        }

        // The log message describes the default as disabled, so it should stay in step with what
        // the parameterless constructor produces.
        logger.Information("Creating default (disabled) Let's Encrypt configuration");

        config = new LetsEncryptConfiguration();
        await transaction.InsertAsync(config, cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }
}
