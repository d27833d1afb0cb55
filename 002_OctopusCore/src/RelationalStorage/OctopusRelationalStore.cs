/*
 * Opens relational transactions, each on its own newly created OctopusDbContext named after the
 * transaction. A database transaction is started at the requested isolation level, ReadCommitted
 * unless given. The context then goes to the transaction factory along with the store's injected
 * query context. If starting fails, the context is disposed before the exception is rethrown, so
 * the transaction owns the context only on success. The connection string and max pool size are
 * read once in the constructor and kept for the obsolete properties.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using Octopus.Core.Persistence.Database;

namespace Octopus.Core.RelationalStorage;

public class OctopusRelationalStore : IOctopusRelationalStore
{
    readonly IDbContextFactory<OctopusDbContext> dbContextFactory;
    readonly IOctopusRelationalTransactionFactory octopusRelationalTransactionFactory;
    /// <summary>
    /// One query context is injected here and passed to every transaction this store builds.
    /// </summary>
    readonly IOctopusQueryContext context;

    public OctopusRelationalStore(
        IDbContextFactory<OctopusDbContext> dbContextFactory,
        ISqlConnectionStringProvider connectionStringProvider,
        IOctopusRelationalTransactionFactory octopusRelationalTransactionFactory,
        IOctopusQueryContext context)
    {
#pragma warning disable CS0618 // Type or member is obsolete
        ConnectionString = connectionStringProvider.GetConnectionStringForRelationalStore();
        // Parsed with SqlConnectionStringBuilder, so a connection string without a Max Pool Size
        // setting yields the builder's default.
        MaxPoolSize = new Microsoft.Data.SqlClient.SqlConnectionStringBuilder(connectionStringProvider.GetConnectionStringForRelationalStore()).MaxPoolSize;
#pragma warning restore CS0618 // Type or member is obsolete
        this.dbContextFactory = dbContextFactory;
        this.octopusRelationalTransactionFactory = octopusRelationalTransactionFactory;
        this.context = context;
    }

    [Obsolete($"Use ISqlConnectionStringProvider instead.")]
    public string ConnectionString { get; }
    [Obsolete($"Use ISqlConnectionMaxPoolSizeProvider instead.")]
    public int MaxPoolSize { get; }

    public async Task<IOctopusRelationalTransaction> BeginTransactionAsync(
        string name,
        CancellationToken cancellationToken,
        IsolationLevel isolationLevel = IsolationLevel.ReadCommitted)
    {
        // The context name is the transaction name, so each transaction gets a distinct context
        // instead of sharing one.
        var dbContext = await dbContextFactory.CreateDbContextAsync(name, cancellationToken);
        try
        {
            await dbContext.Database.BeginTransactionAsync(isolationLevel, cancellationToken);
            return octopusRelationalTransactionFactory.Build(dbContext, context, name);
        }
        catch (Exception)
        {
            // Disposed here because no transaction object exists yet to take ownership; without
            // this the context and its connection would be left open.
            await dbContext.DisposeAsync();
            throw;
        }
    }

    public IOctopusRelationalTransaction BeginTransaction(
        string name,
        IsolationLevel isolationLevel = IsolationLevel.ReadCommitted)
    {
        var dbContext = dbContextFactory.CreateDbContext(name);

        try
        {
            dbContext.Database.BeginTransaction(isolationLevel);
            return octopusRelationalTransactionFactory.Build(dbContext, context, name);
        }
        catch (Exception)
        {
            // Same cleanup as the async path: the context is released before rethrowing, since the
            // caller never receives it.
            dbContext.Dispose();
            throw;
        }
    }
}
