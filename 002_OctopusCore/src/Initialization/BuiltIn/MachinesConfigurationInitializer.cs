/*
 * Seeds the default machines configuration on first start. It loads the record stored under the
 * literal id "machines" in a read-committed transaction and, when it is absent, inserts a
 * default-constructed one and commits.
 */
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Machines;
using Octopus.Core.RelationalStorage;
using Serilog;

namespace Octopus.Core.Initialization.BuiltIn;

public class MachinesConfigurationInitializer : IInitializeRelationalStore
{
    private readonly ILogger logger;

    public MachinesConfigurationInitializer(ILogger logger)
    {
        this.logger = logger;
    }

    public async ValueTask Initialize(IRawRelationalStore store, CancellationToken cancellationToken)
    {
        using var transaction = await store.BeginTransactionAsync(nameof(MachinesConfigurationInitializer), cancellationToken, IsolationLevel.ReadCommitted);
        // The literal id has to match the id a new MachinesConfiguration is saved under, otherwise
        // the absence check never finds it.
        var config = await transaction.LoadAsync<MachinesConfiguration>("machines", cancellationToken);
        if (config != null)
            return;

        logger.Information("Creating default machines configuration");

        config = new MachinesConfiguration();
        await transaction.InsertAsync(config, cancellationToken);
        // The commit happens only after an insert, so an existing record leaves the transaction
        // uncommitted.
        await transaction.CommitAsync(cancellationToken);
    }
}
