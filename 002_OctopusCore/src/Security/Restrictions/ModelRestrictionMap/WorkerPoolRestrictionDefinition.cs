/*
 * Access rule for worker pools, generic over the pool type so each concrete pool kind gets its own
 * definition. Viewing needs no permission, while edit, create and delete each need WorkerEdit.
 * NotScoped means no project, environment or tenant scope is applied.
 */
#nullable enable
using Octopus.Core.Model;
using Octopus.Core.Model.WorkerPools;
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap;

public class WorkerPoolRestrictionDefinition<T> : SpaceDocumentRestrictionDefinition<T, string> where T : WorkerPool, IMayHaveSpace
{
    
    protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<T, string> restrictionBuilder)
    {
        return restrictionBuilder
            .AddConventionalRestriction(convention => convention
                    .ViewIsUnrestricted()
                    .Edit(Permission.WorkerEdit)
                    .Create(Permission.WorkerEdit)
                    .Delete(Permission.WorkerEdit),
                scoping => scoping.NotScoped()
            );
    }
}

/// <summary>
/// Both subclasses close the generic over a concrete pool type and carry identical rules.
/// </summary>
public class StaticWorkerPoolRestriction : WorkerPoolRestrictionDefinition<StaticWorkerPool>
{ }

public class DynamicWorkerPoolRestriction : WorkerPoolRestrictionDefinition<Model.WorkerPools.DynamicWorkerPool>
{ }
