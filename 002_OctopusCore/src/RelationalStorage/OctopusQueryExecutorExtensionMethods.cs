/*
 * Scopes and permission-checks queries by swapping the query context on an executor. Each identity
 * or space helper calls the matching method on the current QueryContext and passes the result to
 * WithQueryContext. Callers should therefore use the executor that is returned. The space helpers
 * build a SpacePartitionsDefinition and all go through ForSpaceContext. The assertion helpers get
 * an access checker for the document type. When StrictAssertionsForQueries is set, they first
 * throw if the type itself cannot be viewed, and then they check the individual documents.
 */
using System.Collections.Immutable;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Spaces;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.RelationalStorage;

public static class OctopusQueryExecutorExtensionMethods
{
    /// <summary>
    /// Only the context returned by QueryContext.AsSystemRunner() reaches the result, so the
    /// returned executor carries the new identity.
    /// </summary>
    public static IOctopusQueryExecutor AsSystemRunner(this IOctopusQueryExecutor queryExecutor, string? explanation = null)
    {
        return queryExecutor.WithQueryContext(queryExecutor.QueryContext.AsSystemRunner());
    }

    public static IOctopusQueryExecutor AsUserWithAllPermissions(this IOctopusQueryExecutor queryExecutor, string? explanation = null)
    {
        return queryExecutor.WithQueryContext(queryExecutor.QueryContext.AsUserWithAllPermissions());
    }

    public static IOctopusQueryExecutor As(this IOctopusQueryExecutor queryExecutor, IOctopusPrincipalInternal principal, string? explanation = null)
    {
        return queryExecutor.WithQueryContext(queryExecutor.QueryContext.As(principal));
    }

    public static IOctopusQueryExecutor ApplyChecksToResultsOnly(this IOctopusQueryExecutor queryExecutor, string? explanation = null)
    {
        return queryExecutor.WithQueryContext(queryExecutor.QueryContext.ApplyChecksToResultsOnly());
    }

    public static IOctopusQueryExecutor ForSpaceContext(this IOctopusQueryExecutor queryExecutor, SpacePartitionsDefinition definition, string? explanation = null)
    {
        return queryExecutor.WithQueryContext(queryExecutor.QueryContext.ForSpaceContext(definition));
    }

    /// <summary>
    /// Scopes to a single space by building SpecificSpace from the id and handing it to
    /// ForSpaceContext, the same path every space helper below takes.
    /// </summary>
    public static IOctopusQueryExecutor ForSpace(this IOctopusQueryExecutor queryExecutor, SpaceId spaceId, string? explanation = null)
    {
        return queryExecutor.ForSpaceContext(SpacePartitionsDefinition.SpecificSpace(spaceId), explanation);
    }
    
    public static IOctopusQueryExecutor ForSpace(this IOctopusQueryExecutor queryExecutor, Space space, string? explanation = null)
    {
        return queryExecutor.ForSpaceContext(SpacePartitionsDefinition.SpecificSpace(space), explanation);
    }

    public static IOctopusQueryExecutor ForSystemContext(this IOctopusQueryExecutor queryExecutor, string? explanation = null)
    {
        return queryExecutor.ForSpaceContext(SpacePartitionsDefinition.SystemOnly(), explanation);
    }

    /// <summary>
    /// Starts from the single-space definition and adds the system partition, so queries see that
    /// space's documents plus system-level ones.
    /// </summary>
    public static IOctopusQueryExecutor ForSpecificSpaceAndSystem(this IOctopusQueryExecutor queryExecutor, SpaceId spaceId, string? explanation = null)
    {
        return queryExecutor.ForSpaceContext(SpacePartitionsDefinition.SpecificSpace(spaceId).AddSystem(), explanation);
    }
    
    public static IOctopusQueryExecutor ForAllSpacePartitions(this IOctopusQueryExecutor queryExecutor, string? explanation = null)
    {
        return queryExecutor.ForSpaceContext(SpacePartitionsDefinition.AllPartitions(), explanation);
    }
    
    /// <summary>
    /// The system partition is added only when the current definition lacks it. Otherwise the same
    /// executor comes back untouched, so calling this twice does not add the partition again.
    /// </summary>
    public static IOctopusQueryExecutor IncludeSystemContext(this IOctopusQueryExecutor queryExecutor, string? explanation = null)
    {
        if(!queryExecutor.QueryContext.SpacePartitionsDefinition.IncludeSystemPartition)
            return queryExecutor.ForSpaceContext(queryExecutor.QueryContext.SpacePartitionsDefinition.AddSystem(), explanation);

        return queryExecutor;
    }

    /// <summary>
    /// A null document skips the per-document check. The type-level check still runs when strict
    /// assertions are on, so a null can still throw.
    /// </summary>
    public static void AssertCanViewDocument<TDocument>(
        this IOctopusQueryExecutor queryExecutor,
        TDocument                  document)
        where TDocument : class
    {
        var accessChecker                                 = queryExecutor.GetAccessChecker<TDocument>();

        if (queryExecutor.QueryContext.StrictAssertionsForQueries)
            accessChecker.ThrowIfCannotViewDocumentType();
        if (document is not null)
            accessChecker.AssertCanView(document);
    }
    
    /// <summary>
    /// Only the type-level check is made, and only under StrictAssertionsForQueries; with it off
    /// this method does nothing.
    /// </summary>
    public static void AssertCanViewDocumentType<TDocument>(this IOctopusQueryExecutor queryExecutor)
        where TDocument : class
    {
        var accessChecker              = queryExecutor.GetAccessChecker<TDocument>();
        if (queryExecutor.QueryContext.StrictAssertionsForQueries)
            accessChecker.ThrowIfCannotViewDocumentType();
    }

    /// <summary>
    ///     Asserts the ability to view any type.
    ///     Restricts the results returned to only the allowed documents.
    ///     If <see cref="IOctopusQueryExecutor.QueryContext"/> has <see cref="IOctopusQueryContext.StrictAssertionsForQueries"/> set to true
    ///     then we will first check if it's type can be viewed and if not, we will throw an exception.
    /// </summary>
    public static IReadOnlyList<TDocument> AssertCanViewAndRestrict<TDocument>(
        this IOctopusQueryExecutor queryExecutor,
        IEnumerable<TDocument>     documents)
        where TDocument : class
    {
        // A single checker is fetched up front and reused for every document in the filter below.
        var accessChecker              = queryExecutor.GetAccessChecker<TDocument>();
        
        if(queryExecutor.QueryContext.StrictAssertionsForQueries)
            accessChecker.ThrowIfCannotViewDocumentType();
        // Documents that fail CanView are dropped silently rather than thrown on. For example,
        // three inputs with one disallowed yield a two-item immutable list, and an empty input
        // yields an empty list.
        return documents.Where(d => accessChecker.CanView(d).IsAllowed).ToImmutableList();
    }
}
