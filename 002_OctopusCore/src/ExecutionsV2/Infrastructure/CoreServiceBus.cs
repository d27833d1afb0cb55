/*
 * Publishes events and sends commands so the outgoing message joins the SQL transaction already
 * open on the current database context. Each call first looks up that transaction, then builds a
 * publisher or sender around the lazily resolved core message session. If no SQL transaction is
 * open, InvalidOperationException is thrown before anything is sent.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore.Storage;
using NServiceBus;
using Octopus.Core.Persistence.Database;
using CalvaDor.MessageContracts;
using Octopus.ServiceBus.Abstractions;

namespace Octopus.Core.ExecutionsV2.Infrastructure
{
    public class CoreServiceBus : ICoreServiceBus
    {
        private readonly IOctopusDbContextProvider dbContextProvider;
        /// <summary>
        /// Lazy, so the root-scoped session is resolved only when the first message is published or
        /// sent.
        /// </summary>
        private readonly Lazy<ICoreMessageSession> coreMessageSession;

        public CoreServiceBus(IOctopusDbContextProvider dbContextProvider, Lazy<ICoreMessageSession> coreMessageSession)
        {
            this.dbContextProvider = dbContextProvider;
            this.coreMessageSession = coreMessageSession;
        }

        public async Task Publish(CalvaDor.MessageContracts.IEvent fact, CancellationToken cancellationToken)
        {
            var sqlTransaction = await GetSqlTransaction(cancellationToken);

            var sender = new CoreMessageSessionEventPublisher(coreMessageSession.Value);

            var messageOptions = new PublishOptions();
            // With the SQL Server transport this writes the message within the caller's
            // transaction, so it goes out only if that transaction commits.
            messageOptions.UseCustomSqlTransaction(sqlTransaction);

            await sender.Publish(fact, messageOptions, cancellationToken);
        }

        public async Task Send(NServiceBus.ICommand command, CancellationToken cancellationToken)
        {
            var sqlTransaction = await GetSqlTransaction(cancellationToken);

            var sender = new CoreMessageSessionCommandSender(coreMessageSession.Value);
            // How the transaction is attached to the send options is left to
            // NServiceBusDispatcher.
            await NServiceBusDispatcher.SendCommand(command, sqlTransaction, sender, cancellationToken);
        }

        async Task<SqlTransaction> GetSqlTransaction(CancellationToken cancellationToken)
        {
            // CurrentTransaction is null when none has been begun; the ?. and the SqlTransaction
            // cast both yield null in that case or for a non-SQL Server transaction.
            var databaseTransaction = (await dbContextProvider.GetAsync(cancellationToken)).Database.CurrentTransaction;
            var existingTransaction = databaseTransaction?.GetDbTransaction() as SqlTransaction;

            if (existingTransaction is null)
                throw new InvalidOperationException("Unable to find an existing SQL transaction when publishing a message");

            return existingTransaction;
        }
    }
}
