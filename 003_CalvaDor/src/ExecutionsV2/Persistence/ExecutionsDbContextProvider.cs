/*
 * Gives out an ExecutionsDbContext that shares the connection and current transaction of the
 * context held by the relational transaction provider, so work through either context commits or
 * rolls back as one. The context is built on the first Get and cached, and later calls on the same
 * provider return that instance.
 */
using System.Data.Common;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Octopus.Core.Persistence.Database;
using Octopus.Core.Persistence.Database.EntityFramework;
using Octopus.Core.Security.MasterKey;

namespace CalvaDor.ExecutionsV2.Persistence
{
    public class ExecutionsDbContextProvider
    {
        private readonly IMasterKeyEncryption masterKeyEncryption;
        private readonly IRelationalTransactionProvider transactionProvider;
        private ExecutionsDbContext? cacheDbContext;

        public ExecutionsDbContextProvider(IMasterKeyEncryption masterKeyEncryption, IRelationalTransactionProvider transactionProvider)
        {
            this.masterKeyEncryption = masterKeyEncryption;
            this.transactionProvider = transactionProvider;
        }

        public ExecutionsDbContext Get()
        {
            return cacheDbContext ??= CreateContext();
        }

        ExecutionsDbContext CreateContext()
        {
            // The transaction provider's context must already have a transaction open; the
            // null-forgiving operator means a missing one fails here rather than producing a
            // context with no transaction.
            var connection = transactionProvider.Get().DbContext.Database.CurrentTransaction!.GetDbTransaction();

            var optionsBuilder = new DbContextOptionsBuilder<ExecutionsDbContext>();
            optionsBuilder.UseSqlServer(connection.Connection)
                          .UseMasterKeyEncryption(masterKeyEncryption);

            var context = new ExecutionsDbContext(optionsBuilder.Options);
            // Enlisting in the existing DbTransaction keeps this context from starting a
            // transaction of its own on the shared connection.
            context.Database.UseTransaction(connection);

            return context;
        }
    }
}
