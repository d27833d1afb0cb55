/*
 * Hands out one relational transaction per provider instance to callers of both
 * IQueryExecutorProvider and IRelationalTransactionProvider. The first Get or GetAsync, through
 * either interface, builds the transaction and stores it in cachedTransaction. It is built from
 * the provider's DbContext, the lazily resolved query context and a name from the naming service.
 * Every later call, sync or async, returns that same object, so query execution and transaction
 * handling share it.
 */
using System.Diagnostics.CodeAnalysis;
using Octopus.Core.Infrastructure.Persistence;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Persistence.Database;

public class QueryExecutorProvider : IQueryExecutorProvider, IRelationalTransactionProvider
{
    readonly Lazy<IOctopusQueryContext> octopusQueryContext;
    readonly IOctopusDbContextProvider octopusDbContextProvider;
    readonly ITransactionNamingService transactionNamingService;
    readonly IOctopusRelationalTransactionFactory relationalTransactionFactory;
    
    /// <summary>
    /// Null until the first Get or GetAsync; CachedTransaction lets callers check for it without
    /// creating one.
    /// </summary>
    IOctopusRelationalTransaction? cachedTransaction;
    
    public QueryExecutorProvider(
        Lazy<IOctopusQueryContext> octopusQueryContext,
        IOctopusDbContextProvider octopusDbContextProvider,
        ITransactionNamingService transactionNamingService,
        IOctopusRelationalTransactionFactory relationalTransactionFactory)
    {
        this.octopusQueryContext = octopusQueryContext;
        this.octopusDbContextProvider = octopusDbContextProvider;
        this.transactionNamingService = transactionNamingService;
        this.relationalTransactionFactory = relationalTransactionFactory;
    }
    
    public IOctopusRelationalTransaction? CachedTransaction => cachedTransaction;
    
    IOctopusQueryExecutor IQueryExecutorProvider.Get()
    {
        return GetOrCreateTransaction();
    }

    IOctopusRelationalTransaction IRelationalTransactionProvider.Get()
    {
        return GetOrCreateTransaction();
    }

    async Task<IOctopusQueryExecutor> IQueryExecutorProvider.GetAsync(CancellationToken cancellationToken)
    {
        return await GetOrCreateTransactionAsync(cancellationToken);
    }
    
    async Task<IOctopusRelationalTransaction> IRelationalTransactionProvider.GetAsync(CancellationToken cancellationToken)
    {
        return await GetOrCreateTransactionAsync(cancellationToken);
    }

    /// <summary>
    /// MemberNotNull tells the compiler cachedTransaction is set once this returns, which holds on
    /// both the cached path and the build path.
    /// </summary>
    [MemberNotNull(nameof(cachedTransaction))]
    IOctopusRelationalTransaction GetOrCreateTransaction()
    {
        if (cachedTransaction != null)
        {
            return cachedTransaction;
        }
        
        var dbContext = octopusDbContextProvider.Get();
        // octopusQueryContext.Value is read only here, so the query context is resolved when the
        // first transaction is built rather than at construction.
        cachedTransaction = relationalTransactionFactory.Build(dbContext, octopusQueryContext.Value, transactionNamingService.GetName());
        return cachedTransaction;
    }
    
    async Task<IOctopusRelationalTransaction> GetOrCreateTransactionAsync(CancellationToken cancellationToken)
    {
        if (cachedTransaction != null)
        {
            return cachedTransaction;
        }
        
        var dbContext = await octopusDbContextProvider.GetAsync(cancellationToken);
        cachedTransaction = relationalTransactionFactory.Build(dbContext, octopusQueryContext.Value, transactionNamingService.GetName());
        return cachedTransaction;
    }
}
