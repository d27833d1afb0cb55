/*
 * Ensures a signing key configuration record with id "signing-key" exists. Within one
 * read-committed transaction it loads that id; when the record is missing, it logs, inserts a
 * default-constructed SigningKeyConfiguration and commits.
 */
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Signing;
using Octopus.Core.RelationalStorage;
using Serilog;

namespace Octopus.Core.Initialization.BuiltIn;

public class SigningKeyConfigurationInitializer : IInitializeRelationalStore
{
    readonly ILogger logger;

    public SigningKeyConfigurationInitializer(ILogger logger)
    {
        this.logger = logger;
    }

    public async ValueTask Initialize(IRawRelationalStore store, CancellationToken cancellationToken)
    {
        using var transaction =
            await store.BeginTransactionAsync(nameof(SigningKeyConfigurationInitializer), cancellationToken, IsolationLevel.ReadCommitted);
        // An existing record is kept as is, so values changed later are not overwritten by this
        // step.
        var result = await transaction.LoadAsync<SigningKeyConfiguration>("signing-key", cancellationToken);

        if (result is not null)
        {
            return;
        }

        logger.Information("Creating default signing key configuration");

        result = new SigningKeyConfiguration();

        // Insert and commit share the transaction opened above; the early return leaves it
        // uncommitted, and the using declaration disposes it.
        await transaction.InsertAsync(result, cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }
}
