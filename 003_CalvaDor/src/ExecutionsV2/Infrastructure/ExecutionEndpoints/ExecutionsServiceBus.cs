/*
 * Publishes events and sends commands through an NServiceBus pipeline context. Each call reads the
 * SQL transaction of the injected SQL persistence storage session and hands it, the message and a
 * context-wrapping adapter to NServiceBusDispatcher. Publish and Send differ only in the adapter
 * type and the dispatcher method they call.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using NServiceBus;
using NServiceBus.Persistence.Sql;
using Octopus.ServiceBus.Abstractions;

namespace CalvaDor.ExecutionsV2.Infrastructure.ExecutionEndpoints
{
    /// <summary>
    ///     Wraps the data required for message patterns used within the context of Execution V2
    ///     and takes care of the setup and database interactions required.
    /// </summary>
    public class ExecutionsServiceBus
    {
        readonly ISqlStorageSession sqlStorageSession;

        public ExecutionsServiceBus(ISqlStorageSession sqlStorageSession)
        {
            this.sqlStorageSession = sqlStorageSession;
        }

        public async Task Publish(IEvent fact, IPipelineContext context, CancellationToken cancellationToken)
        {
            // The transaction is read afresh on every call rather than cached, so it reflects
            // whatever the storage session holds at the moment of publishing.
            var sqlTransaction = GetSqlTransaction();

            var eventPublisher = new ExecutionsMessageContextEventPublisher(context);

            await NServiceBusDispatcher.PublishEvent(fact, sqlTransaction, eventPublisher, cancellationToken);
        }

        public async Task Send(ICommand command, IPipelineContext context, CancellationToken cancellationToken)
        {
            var sqlTransaction = GetSqlTransaction();

            var commandSender = new ExecutionsMessageContextCommandSender(context);

            await NServiceBusDispatcher.SendCommand(command, sqlTransaction, commandSender, cancellationToken);
        }

        SqlTransaction GetSqlTransaction()
        {
            // The cast requires the session's transaction to be a Microsoft.Data.SqlClient
            // SqlTransaction: any other type throws InvalidCastException, while a null transaction
            // passes through as null.
            return (SqlTransaction)sqlStorageSession.Transaction;
        }
    }
}
