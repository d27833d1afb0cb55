/*
 * Opens raw transactions, each on its own newly created OctopusDbContext named after the
 * transaction, at the requested isolation level, ReadCommitted by default. Unlike
 * OctopusRelationalStore, there is no query context, transaction factory or decorator: the context
 * is wrapped directly in a RawRelationalTransaction. If starting the transaction throws, the
 * context is disposed and the exception rethrown.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using Octopus.Core.Persistence.Database;

namespace Octopus.Core.RelationalStorage;

public class RawRelationalStore : IRawRelationalStore
{
    readonly IDbContextFactory<OctopusDbContext> dbContextFactory;

    public RawRelationalStore(
        ISqlConnectionStringProvider connectionStringProvider,
        IDbContextFactory<OctopusDbContext> dbContextFactory)
    {
#pragma warning disable CS0618 // Type or member is obsolete
        ConnectionString = connectionStringProvider.GetConnectionStringForRelationalStore();
        // Parses the connection string stored just above, so both properties describe the same
        // string.
        MaxPoolSize = new Microsoft.Data.SqlClient.SqlConnectionStringBuilder(ConnectionString).MaxPoolSize;
#pragma warning restore CS0618 // Type or member is obsolete
        this.dbContextFactory = dbContextFactory;
    }

    [Obsolete($"Use ISqlConnectionStringProvider instead.")]
    public string ConnectionString { get; }
    
    [Obsolete($"Use ISqlConnectionMaxPoolSizeProvider instead.")]
    public int MaxPoolSize { get; }

    public IRawRelationalTransaction BeginTransaction(string name, IsolationLevel isolationLevel = IsolationLevel.ReadCommitted)
    {
        var dbContext = dbContextFactory.CreateDbContext(name);
        try
        {
            dbContext.Database.BeginTransaction(isolationLevel);
            return CreateRelationalTransaction(dbContext);
        }
        catch (Exception)
        {
            // The transaction never came into being to own the context, so it is released here
            // before rethrowing.
            dbContext.Dispose();
            throw;
        }
    }

    public async Task<IRawRelationalTransaction> BeginTransactionAsync(string name, CancellationToken cancellationToken,
        IsolationLevel isolationLevel = IsolationLevel.ReadCommitted)
    {
        var dbContext = await dbContextFactory.CreateDbContextAsync(name, cancellationToken);
        try
        {
            await dbContext.Database.BeginTransactionAsync(isolationLevel, cancellationToken);
            return CreateRelationalTransaction(dbContext);
        }
        catch (Exception)
        {
            await dbContext.DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// The returned transaction takes ownership of the context and disposes it when it is itself
    /// disposed.
    /// </summary>
    IRawRelationalTransaction CreateRelationalTransaction(OctopusDbContext dbContext)
    {
        return new RawRelationalTransaction(dbContext);
    }
}
