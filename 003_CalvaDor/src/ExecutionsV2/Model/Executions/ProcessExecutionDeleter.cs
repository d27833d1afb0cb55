/*
 * Deletes one process execution by ID through the Entity Framework context and logs the outcome.
 * The entity is loaded with a split query, marked for removal, then saved in a single
 * SaveChangesAsync call.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.Persistence;
using Serilog;
using ILogger = Serilog.ILogger;

namespace CalvaDor.ExecutionsV2.Model.Executions;

public class ProcessExecutionDeleter
{
    private readonly ExecutionsDbContext executionsDbContext;
    private readonly ILogger logger;

    public ProcessExecutionDeleter(ExecutionsDbContext executionsDbContext, ILogger logger)
    {
        this.executionsDbContext = executionsDbContext;
        this.logger = logger;
    }

    public async Task Delete(ProcessExecutionId processExecutionId, CancellationToken cancellationToken)
    {
        // SingleAsync throws when no row or more than one row matches. That happens outside the
        // try block, so a missing ID fails before anything is removed and without this class's
        // error log.
        var processExecution = await executionsDbContext.ProcessExecutions
            .AsSplitQuery()
            .SingleAsync(d => d.Id == processExecutionId, cancellationToken);

        executionsDbContext.ProcessExecutions.Remove(processExecution);

        try
        {
            await executionsDbContext.SaveChangesAsync(cancellationToken);
            logger.Information("Deleted process execution {ProcessExecutionId}", processExecutionId);
        }
        catch (Exception e)
        {
            // Save failures are logged with the ID and rethrown unchanged, leaving handling to the
            // caller.
            logger.Error(e, "Failed to delete process execution {ProcessExecutionId}", processExecutionId);
            throw;
        }
    }
}
