/*
 * Makes sure a master key exists before later steps need one. When the writable master key
 * configuration holds none, it generates a key, saves it through that configuration, and logs a
 * reminder to back the key up. An existing key is left untouched, and the store argument is not
 * used.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Configuration;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.MasterKey;
using Serilog;

namespace Octopus.Core.Initialization.BuiltIn;

public class EnsureMasterKeyIsConfiguredInitializer : IInitializeRelationalStore
{
    readonly ILogger logger;
    readonly IWritableMasterKeyConfiguration config;

    public EnsureMasterKeyIsConfiguredInitializer(ILogger logger, IWritableMasterKeyConfiguration config)
    {
        this.logger = logger;
        this.config = config;
    }

    public ValueTask Initialize(IRawRelationalStore store, CancellationToken cancellationToken)
    {
        logger.Information("Checking the Octopus Master Key has been configured.");
        GenerateMasterKeyIfNotAlreadyConfigured(config, logger);
        return ValueTask.CompletedTask;
    }

    static void GenerateMasterKeyIfNotAlreadyConfigured(IWritableMasterKeyConfiguration config, ILogger logger)
    {
        // Only a null key triggers generation, so a configured key is never replaced on a later
        // start.
        if (config.MasterKey == null)
        {
            logger.Information("Generating a new Master Key for this CalvaDor...");
            // The key is saved before the backup reminder is logged, so the reminder appears only
            // after SetMasterKey has returned.
            config.SetMasterKey(MasterKeyEncryption.GenerateKey());
            logger.Information("Master Key saved; IMPORTANT: use the Octopus Manager or 'CalvaDor.exe show-master-key' to back the key up.");
        }
    }
}
