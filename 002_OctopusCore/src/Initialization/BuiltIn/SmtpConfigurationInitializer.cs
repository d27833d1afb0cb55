/*
 * Creates the default SMTP configuration on startup when nothing is stored under
 * SmtpConfiguration.SingletonId. One read-committed transaction covers both the existence check
 * and the insert.
 */
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Smtp;
using Octopus.Core.RelationalStorage;
using Serilog;

namespace Octopus.Core.Initialization.BuiltIn;

public class SmtpConfigurationInitializer : IInitializeRelationalStore
{
    readonly ILogger logger;

    public SmtpConfigurationInitializer(ILogger logger)
    {
        this.logger = logger;
    }

    public async ValueTask Initialize(IRawRelationalStore store, CancellationToken cancellationToken)
    {
        using var transaction =
            await store.BeginTransactionAsync(nameof(SmtpConfigurationInitializer), cancellationToken, IsolationLevel.ReadCommitted);
        // A stored row ends the method before logging, so the information message appears only on
        // the run that creates the record.
        var result = await transaction.LoadAsync<SmtpConfiguration>(SmtpConfiguration.SingletonId, cancellationToken);
        if (result is not null)
        {
            return;
        }

        logger.Information("Creating default SMTP configuration");

        result = new SmtpConfiguration();

        // Constructor defaults are stored unchanged, and the commit comes last, so a failure in
        // the insert leaves nothing written.
        await transaction.InsertAsync(result, cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }
}
