/*
 * Applies the stored audit stream configuration to the audit streamer at startup, or stores a new
 * default configuration if the record with id "audit-stream" is absent. Both paths use a single
 * read-committed transaction, and only the insert path commits.
 */
using Octopus.Core.Auditing.AuditStream;
using Octopus.Core.RelationalStorage;
using Serilog;

namespace Octopus.Core.Initialization.BuiltIn;
using System;
using System.Data;
using System.Threading;
using System.Threading.Tasks;

public class AuditStreamConfigurationInitializer : IInitializeRelationalStore
{
    private readonly ILogger logger;
    private readonly IAuditStreamer auditStreamer;

    public AuditStreamConfigurationInitializer(ILogger logger, IAuditStreamer auditStreamer)
    {
        this.logger = logger;
        this.auditStreamer = auditStreamer;
    }

    public async ValueTask Initialize(IRawRelationalStore store, CancellationToken cancellationToken)
    {
        using var transaction = await store.BeginTransactionAsync(nameof(AuditStreamConfigurationInitializer), cancellationToken, IsolationLevel.ReadCommitted);
        
        var auditStreamConfiguration = await transaction.LoadAsync<AuditStreamConfiguration>("audit-stream", cancellationToken);
        if (auditStreamConfiguration != null)
        {
            // Any failure while applying the configuration is logged and swallowed, so a bad
            // stream setting does not stop the remaining initializers.
            try
            {
                await auditStreamer.SetAuditStreamConfiguration(auditStreamConfiguration, cancellationToken);
            }
            catch (Exception e)
            {
                logger.Error(e, "Exception setting auditStreamConfiguration");
            }
            return;
        }
        
        logger.Information("Creating audit stream configuration");
        // On this path the new default is only written to the store; it is not passed to the
        // streamer during this call.
        auditStreamConfiguration = new AuditStreamConfiguration();

        await transaction.InsertAsync(auditStreamConfiguration, cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }
}
