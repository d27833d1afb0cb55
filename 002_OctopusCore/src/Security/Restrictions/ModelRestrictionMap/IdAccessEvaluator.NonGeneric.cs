/*
 * Checks whether sets of environment, project or tenant IDs stay inside the IDs the caller can
 * access, and returns a readable error message or null. Create builds the evaluator from three
 * read-only document stores. Each With method queries one store under the executor's query
 * context, with checks applied to results only and a full-table cache. It captures the resulting
 * ID list in a Compare subclass that also carries the plural noun used in messages. The returned
 * EvaluateIdAccess then tests proposed and previous sets against that captured list.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Shared.Util;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class IdAccessEvaluator : IIdAccessEvaluator
    {
        readonly IReadOnlyDocumentStore<StaticDeploymentEnvironment, string> deploymentEnvironmentDocumentStore;
        readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;
        readonly IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore;

        /// <summary>
        /// The constructor is private, so instances are made through Create.
        /// </summary>
        IdAccessEvaluator(IReadOnlyDocumentStore<StaticDeploymentEnvironment, string> deploymentEnvironmentDocumentStore,
                          IReadOnlyDocumentStore<Project, string> projectDocumentStore,
                          IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore)
        {
            this.deploymentEnvironmentDocumentStore = deploymentEnvironmentDocumentStore;
            this.projectDocumentStore = projectDocumentStore;
            this.tenantDocumentStore = tenantDocumentStore;
        }

        public static IIdAccessEvaluator Create(IReadOnlyDocumentStore<StaticDeploymentEnvironment, string> deploymentEnvironmentDocumentStore,
                                                IReadOnlyDocumentStore<Project, string> projectDocumentStore,
                                                IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore)
        {
            return new IdAccessEvaluator(deploymentEnvironmentDocumentStore,
                projectDocumentStore,
                tenantDocumentStore);
        }

        /// <summary>
        /// ToList runs the query when this method is called, so every later check on the returned
        /// evaluator uses this snapshot and does not query again.
        /// </summary>
        public IEvaluateIdAccess WithEnvironments(IOctopusQueryExecutor queryExecutor)
        {
            return new EvaluateIdAccess(new EnvironmentCompare(deploymentEnvironmentDocumentStore
                .WithQueryContext(queryExecutor.QueryContext).ApplyChecksToResultsOnly()
                .WithFullTableCache().Query().Select(x => x.Id).ToList()));
        }

        public IEvaluateIdAccess WithProjects(IOctopusQueryExecutor queryExecutor)
        {
            return new EvaluateIdAccess(new ProjectCompare(projectDocumentStore
                .WithQueryContext(queryExecutor.QueryContext).ApplyChecksToResultsOnly()
                .WithFullTableCache().Query().Select(x => x.Id).ToList()));
        }

        public IEvaluateIdAccess WithTenants(IOctopusQueryExecutor queryExecutor)
        {
            return new EvaluateIdAccess(new TenantCompare(tenantDocumentStore
                .WithQueryContext(queryExecutor.QueryContext).ApplyChecksToResultsOnly()
                .WithFullTableCache().Query().Select(x => x.Id).ToList()));
        }

        /// <summary>
        /// Wraps one captured ID list. Each method returns null when no offending ID remains, and
        /// otherwise returns a message that names the offending IDs.
        /// </summary>
        class EvaluateIdAccess : IEvaluateIdAccess
        {
            internal EvaluateIdAccess(Compare compareWith)
            {
                CompareWith = compareWith;
            }

            Compare CompareWith { get; }

            public string GetErrorsWhenLackingAllForModification(IEnumerable<string> proposedSet)
            {
                // Every proposed ID must be accessible, even one that was already present. For
                // example, proposed {A, B} with accessible {A} leaves B. Except also removes
                // duplicates, so each ID is named once.
                var remainderIds = proposedSet.Except(CompareWith.AllAccessible).ToList();
                if (!remainderIds.Any()) return null;
                return
                    $"You are attempting to modify {CompareWith.CollectionType} that you do not have permission to view ({remainderIds.ReadableJoin("and")})";
            }

            public string GetErrorsForProhibitedIncreaseInSurfaceArea(IEnumerable<string> previousSet,
                                                                      IEnumerable<string> proposedSet)
            {
                // Only newly added IDs count. For example, previous {A, X}, proposed {A, X, Y} and
                // accessible {A} leaves Y, because X was already there. A null previous set is
                // treated as empty.
                var remainderIds = proposedSet.Except(previousSet ?? new string[0]).Except(CompareWith.AllAccessible).ToList();
                if (!remainderIds.Any()) return null;
                return
                    $"You are attempting to add {CompareWith.CollectionType} that you do not have permission to view ({remainderIds.ReadableJoin("and")})";
            }

            public string GetErrorsForProhibitedDecreaseInSurfaceArea(IEnumerable<string> previousSet,
                                                                      IEnumerable<string> proposedSet)
            {
                // Mirrors the add check for removals. For example, previous {A, Z}, proposed {A}
                // and accessible {A} leaves Z, which is removed and not accessible.
                var remainderIds = (previousSet ?? new string[0]).Except(proposedSet).Except(CompareWith.AllAccessible).ToList();
                if (!remainderIds.Any()) return null;
                return
                    $"You are attempting to remove {CompareWith.CollectionType} that you do not have permission to view ({remainderIds.ReadableJoin("and")})";
            }
        }

        class EnvironmentCompare : Compare
        {
            public EnvironmentCompare(List<string> fullSet) : base("environments", fullSet)
            {
            }
        }

        class ProjectCompare : Compare
        {
            public ProjectCompare(List<string> fullSet) : base("projects", fullSet)
            {
            }
        }

        class TenantCompare : Compare
        {
            public TenantCompare(List<string> fullSet) : base("tenants", fullSet)
            {
            }
        }

        /// <summary>
        /// Pairs the plural noun shown in messages with the accessible ID list, and each subclass
        /// fixes the noun.
        /// </summary>
        abstract class Compare
        {
            protected Compare(string collectionType, List<string> fullSet)
            {
                CollectionType = collectionType;
                AllAccessible = fullSet;
            }

            public string CollectionType { get; }
            public List<string> AllAccessible { get; }
        }
    }
}
