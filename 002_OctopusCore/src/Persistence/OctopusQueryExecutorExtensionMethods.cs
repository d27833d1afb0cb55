/*
 * Adapts a query executor to caller-supplied options or a query context by chaining decorators.
 * Each call returns a new executor, and the next step builds on that executor.
 */
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Persistence;

public static class OctopusQueryExecutorExtensionMethods
{
    public static IOctopusQueryExecutor WithQueryOptions(this IOctopusQueryExecutor queryExecutor, IQueryOptions options)
    {
        // The identity is chosen first. Any RunAs value other than the two listed keeps the
        // executor's current identity.
        queryExecutor = options.RunAs switch
        {
            UserContext.UserWithAllPermissions => queryExecutor.AsUserWithAllPermissions(),
            UserContext.SystemRunner => queryExecutor.AsSystemRunner(),
            _ => queryExecutor
        };

        if (options.SpacePartitionsDefinition != null)
            queryExecutor = queryExecutor.ForSpaceContext(options.SpacePartitionsDefinition);

        // When StrictAssertionsForQueries is false, ApplyChecksToResultsOnly is added. When it is
        // true, the executor is left without that step.
        if (!options.StrictAssertionsForQueries) 
            queryExecutor = queryExecutor.ApplyChecksToResultsOnly();

        if (options.AddSystemContext) 
            queryExecutor = queryExecutor.IncludeSystemContext();

        return queryExecutor;
    }

    /// <summary>
    /// Commands get only the identity and space steps. The result-check and system-context options
    /// used for queries are not applied here.
    /// </summary>
    public static IOctopusQueryExecutor WithCommandOptions(this IOctopusQueryExecutor queryExecutor, ICommandOptions options)
    {
        queryExecutor = options.RunAs switch
        {
            UserContext.UserWithAllPermissions => queryExecutor.AsUserWithAllPermissions(),
            UserContext.SystemRunner => queryExecutor.AsSystemRunner(),
            _ => queryExecutor
        };

        if (options.SpacePartitionsDefinition != null)
            queryExecutor = queryExecutor.ForSpaceContext(options.SpacePartitionsDefinition);

        return queryExecutor;
    }

    public static IOctopusQueryExecutor WithQueryContext(this IOctopusQueryExecutor queryExecutor, 
        IOctopusQueryContext context)
    {
        // Unlike the option-based methods, this always applies the principal and passes the space
        // definition without a null check. Only the assertion mode branches.
        if (!context.StrictAssertionsForQueries) 
            return queryExecutor
                .As(context.Principal)
                .ForSpaceContext(context.SpacePartitionsDefinition)
                .ApplyChecksToResultsOnly();

        return queryExecutor
            .As(context.Principal)
            .ForSpaceContext(context.SpacePartitionsDefinition);
    }
}
