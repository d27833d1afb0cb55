/*
 * Ties a query executor to one OctopusDbContext that it owns. Querying comes from the
 * OctopusQueryExecutor base, which is built over the same context, id allocator, access checker
 * factory and query context. Commit, CommitAsync and Dispose all delegate to that context.
 */
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Database;
using Octopus.Core.Security.Restrictions;

namespace Octopus.Core.RelationalStorage;

public class OctopusRelationalTransaction : OctopusQueryExecutor, IOctopusRelationalTransaction
{
    readonly OctopusDbContext dbContext;

    public OctopusRelationalTransaction(
        OctopusDbContext dbContext,
        IIdAllocator idAllocator,
        IOctopusQueryContext context,
        IAccessCheckerResolver.Factory accessCheckerResolverFactory,
        string transactionName) : base(dbContext, idAllocator, accessCheckerResolverFactory, context) 
    {
        this.dbContext = dbContext;
        TransactionName = transactionName;
    }

    /// <summary>
    /// Settable, so the name can change after construction; it starts as the name given to the
    /// store.
    /// </summary>
    public string TransactionName { get; set; }

    public void Dispose()
    {
        dbContext.Dispose();
    }

    public void Commit()
    {
        dbContext.Commit();
    }

    public async Task CommitAsync(CancellationToken cancellationToken)
    {
        await dbContext.CommitAsync(cancellationToken);
    }
}
