/*
 * Publishes events through NServiceBus inside the caller's current SQL transaction. It takes the
 * EF Core transaction from the DbContext, attaches it to the publish options, copies the caller's
 * headers and adds a correlation id header if one is missing. It then publishes from whichever
 * endpoint the selector returns. Callers must have begun a database transaction first, or
 * publishing throws before anything is sent.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore.Storage;
using NServiceBus;
using NServiceBus.Extensibility;
using Octopus.Core.Infrastructure.Correlation;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.Persistence.Database;
using CalvaDor.MessageContracts;
using Octopus.ServiceBus.Abstractions;
using IEvent = CalvaDor.MessageContracts.IEvent;

namespace Octopus.Core.Infrastructure.MessageBus.ServiceBus;

public class MessageBusServiceBus : IMessageBusServiceBus
{
    readonly IOctopusDbContextProvider dbContextProvider;
    readonly ICorrelationIdProvider correlationIdProvider;
    readonly INsbEndpointSelector nsbEndpointSelector;

    public MessageBusServiceBus(IOctopusDbContextProvider dbContextProvider,
                                ICorrelationIdProvider correlationIdProvider,
                                INsbEndpointSelector nsbEndpointSelector)
    {
        this.dbContextProvider = dbContextProvider;
        this.correlationIdProvider = correlationIdProvider;
        this.nsbEndpointSelector = nsbEndpointSelector;
    }

    public async Task Publish(IEvent @event, IReadOnlyDictionary<string, string> headers, CancellationToken cancellationToken)
    {
        var sqlTransaction = await GetSqlTransaction(cancellationToken);

        var options = new PublishOptions();
        options.UseCustomSqlTransaction(sqlTransaction);
        // Caller headers are applied first, so a caller-supplied Octopus.CorrelationId takes
        // priority over the provider's value.
        foreach (var header in headers) options.SetHeader(header.Key, header.Value);

        if (!headers.ContainsKey("Octopus.CorrelationId"))
            options.SetHeader("Octopus.CorrelationId", correlationIdProvider.CorrelationId.Value);

        await nsbEndpointSelector.SelectEndpointToPublishFrom().MessageSession.Value.Publish(@event, options, cancellationToken);
    }

    async Task<SqlTransaction> GetSqlTransaction(CancellationToken cancellationToken)
    {
        var dbContext = await dbContextProvider.GetAsync(cancellationToken);
        // CurrentTransaction is null when no transaction was begun. That yields null, which fails
        // the SqlTransaction test below in the same way a non-SQL Server transaction would.
        var transaction = dbContext.Database.CurrentTransaction?.GetDbTransaction();
        if (transaction is not SqlTransaction sqlTransaction)
            throw new InvalidOperationException("Unable to find an existing SQL transaction when publishing a message");
        return sqlTransaction;
    }
}
