/*
 * Resolves the IAccessChecker for a document type. The nested Factory delegate builds a resolver
 * bound to a given query executor.
 */
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.Permissions;

namespace Octopus.Core.Security.Restrictions;

public interface IAccessCheckerResolver
{
    IAccessChecker<TDocument> Resolve<TDocument>() where TDocument : class;

    public delegate IAccessCheckerResolver Factory(IOctopusQueryExecutor queryExecutor);
    
}
