/*
 * Hands out an IEvaluateIdAccess for environment, project or tenant ids. Each one is bound to the
 * query executor passed in.
 */
using Octopus.Core.Model;
using Octopus.Core.RelationalStorage;
using Octopus.Data.Model;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public interface IIdAccessEvaluator
    {
        IEvaluateIdAccess WithEnvironments(IOctopusQueryExecutor queryExecutor);
        IEvaluateIdAccess WithProjects(IOctopusQueryExecutor queryExecutor);
        IEvaluateIdAccess WithTenants(IOctopusQueryExecutor queryExecutor);
    }
}
