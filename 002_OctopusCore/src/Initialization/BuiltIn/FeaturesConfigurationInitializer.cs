/*
 * Seeds the default features configuration on first start. In one read-committed transaction it
 * loads the record by FeaturesConfiguration.SingletonId and, only if none is found, inserts a
 * default-constructed one and commits.
 */
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Features;
using Octopus.Core.RelationalStorage;
using Serilog;

namespace Octopus.Core.Initialization.BuiltIn;

public class FeaturesConfigurationInitializer : IInitializeRelationalStore
{
    private readonly ILogger logger;

    public FeaturesConfigurationInitializer(ILogger logger)
    {
        this.logger = logger;
    }
    
    public async ValueTask Initialize(IRawRelationalStore store, CancellationToken cancellationToken)
    {
        using var transaction = await store.BeginTransactionAsync(nameof(FeaturesConfigurationInitializer), cancellationToken, IsolationLevel.ReadCommitted);
        var config = await transaction.LoadAsync<FeaturesConfiguration>(FeaturesConfiguration.SingletonId, cancellationToken);
        // A stored record of any content ends the method early without a commit, leaving existing
        // feature settings as they are.
        if (config != null)
        {
            return;
        }

        logger.Information("Creating default features configuration");

        config = new FeaturesConfiguration();
        await transaction.InsertAsync(config, cancellationToken);
        // Only the insert path commits.
        await transaction.CommitAsync(cancellationToken);
    }
}
