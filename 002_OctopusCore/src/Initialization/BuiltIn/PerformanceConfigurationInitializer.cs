/*
 * Seeds the default performance configuration on first start. It loads the record under the
 * literal id "performance" in a read-committed transaction and, when it is missing, inserts a
 * default-constructed one and commits.
 */
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Configuration.Performance;
using Octopus.Core.RelationalStorage;
using Serilog;

namespace Octopus.Core.Initialization.BuiltIn;

public class PerformanceConfigurationInitializer : IInitializeRelationalStore
{
    readonly ILogger logger;

    public PerformanceConfigurationInitializer(ILogger logger)
    {
        this.logger = logger;
    }

    public async ValueTask Initialize(IRawRelationalStore store, CancellationToken cancellationToken)
    {
        using var transaction = await store.BeginTransactionAsync(nameof(PerformanceConfigurationInitializer), cancellationToken, IsolationLevel.ReadCommitted);
        // The literal id must equal the id a new PerformanceConfiguration is stored under, or
        // every start would miss the record and attempt another insert.
        var config = await transaction.LoadAsync<PerformanceConfiguration>("performance", cancellationToken);
        if (config != null)
            return;

        logger.Information("Creating default performance configuration");

        config = new PerformanceConfiguration();
        await transaction.InsertAsync(config, cancellationToken);
        // Only the insert path commits, so an existing record leaves the database unchanged.
        await transaction.CommitAsync(cancellationToken);
    }
}
