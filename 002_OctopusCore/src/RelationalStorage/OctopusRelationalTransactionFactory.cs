/*
 * Builds the transaction objects the store hands out. Each OctopusRelationalTransaction receives
 * this factory's id allocator and access checker factory along with the caller's DbContext, query
 * context and name. It is then wrapped in a SlugRelationalTransactionDecorator, so callers always
 * get the decorator rather than the bare transaction.
 */
using Octopus.Core.Persistence.Database.SlugDecorators;
using Octopus.Core.Persistence.Database;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Slugs.Providers;
using Octopus.Core.Security.Restrictions;


namespace Octopus.Core.RelationalStorage;

public class OctopusRelationalTransactionFactory : IOctopusRelationalTransactionFactory
{
    readonly IIdAllocator idAllocator;
    readonly IAccessCheckerResolver.Factory accessCheckerResolverFactory;
    readonly IDocumentSlugSetterFactory documentSlugSetterFactory;

    public OctopusRelationalTransactionFactory(
        IIdAllocator idAllocator,
        IAccessCheckerResolver.Factory accessCheckerResolverFactory,
        IDocumentSlugSetterFactory documentSlugSetterFactory)
    {
        this.idAllocator = idAllocator;
        this.accessCheckerResolverFactory = accessCheckerResolverFactory;
        this.documentSlugSetterFactory = documentSlugSetterFactory;
    }

    public IOctopusRelationalTransaction Build(OctopusDbContext dbContext, IOctopusQueryContext context, string transactionName)
    {
        var transaction = new OctopusRelationalTransaction(dbContext, idAllocator, context, accessCheckerResolverFactory, transactionName);
        return Decorate(transaction);
    }

    /// <summary>
    /// The wrapper keeps the inner transaction and the slug setter factory, so work done through
    /// the returned object goes through the decorator first.
    /// </summary>
    SlugRelationalTransactionDecorator Decorate(IOctopusRelationalTransaction transaction)
    {
        return new SlugRelationalTransactionDecorator(transaction, documentSlugSetterFactory);
    }
}
