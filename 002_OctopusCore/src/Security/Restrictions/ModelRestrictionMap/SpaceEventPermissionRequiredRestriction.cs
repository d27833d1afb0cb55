/*
 * Decides which Event documents a space user may view under the EventView permission, scoped by
 * projects, environments and tenants. Access to the document type is a plain EventView check.
 * Per-event access goes through a nested filter, which either checks one loaded event in memory
 * (ShouldInclude) or builds an EF Core predicate from the principal's restricted grants by way of
 * CustomizeEventsExpression. Both paths find an event's scopes by matching RelatedDocumentIds
 * against the id prefixes of the Project, StaticDeploymentEnvironment and Tenant types, computed
 * once in the constructor. When the optimized-query toggle is on, building the predicate throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using Microsoft.EntityFrameworkCore;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.RelationalStorage.Converters;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    /// <summary>
    /// EventView is declared with project, tenant and environment scoping, the same three scopes
    /// that the filters below inspect.
    /// </summary>
    [ApplicableSpacePermissions(Permission.EventView, PermissionScoping.Projects | PermissionScoping.Tenants | PermissionScoping.Environments)]
    public class SpaceEventPermissionRequiredRestriction : SpaceDocumentRestriction<Event>
    {
        /// <summary>
        /// Only the expression path of the filter reads this toggle; the in-memory check ignores
        /// it.
        /// </summary>
        private readonly OptimizedEventPermissionQueryFeatureToggle optimizedEventPermissionQueryFeatureToggle;
        /// <summary>
        /// Related ids are matched as prefix plus a hyphen, so a prefix "A" matches "A-7" but not
        /// "AB-7".
        /// </summary>
        private readonly string projectDocumentIdPrefix;
        private readonly string environmentDocumentIdPrefix;
        private readonly string tenantDocumentIdPrefix;

        public SpaceEventPermissionRequiredRestriction(OptimizedEventPermissionQueryFeatureToggle optimizedEventPermissionQueryFeatureToggle)
        {
            this.optimizedEventPermissionQueryFeatureToggle = optimizedEventPermissionQueryFeatureToggle;
            // Prefixes are derived once per restriction instance from each type's table name, not
            // on every event check.
            projectDocumentIdPrefix = GetPrefix<Project>();
            environmentDocumentIdPrefix = GetPrefix<StaticDeploymentEnvironment>();
            tenantDocumentIdPrefix = GetPrefix<Tenant>();
        }

        /// <summary>
        /// A new filter object is created on each read of this property, sharing this instance's
        /// prefixes and toggle.
        /// </summary>
        public override IRestrictionFilter<Event, ISpacePartitionPrincipal> CanViewFilters => new EventPermissionRequiredCanViewFilters(projectDocumentIdPrefix,
                                                                                                                                         environmentDocumentIdPrefix,
                                                                                                                                         tenantDocumentIdPrefix,
                                                                                                                                         optimizedEventPermissionQueryFeatureToggle);

        /// <summary>
        /// The prefix comes from KeyCreation.GetPrefixFor, given the table name for TDocument; the
        /// filters depend on ids of that type starting with it.
        /// </summary>
        string GetPrefix<TDocument>() where TDocument : Octopus.Data.Model.IId<object> => KeyCreation.GetPrefixFor<TDocument>(Octopus.Core.Persistence.TableName.For<TDocument>());

        /// <summary>
        /// Returns the principal's EventView result as is; narrowing by project, environment and
        /// tenant is left to the filters.
        /// </summary>
        public override RestrictionResult CanViewDocumentType(ISpacePartitionPrincipal principal)
        {
            return principal.HasPermission(Permission.EventView);
        }

        private class EventPermissionRequiredCanViewFilters : ISpacePartitionRestrictionFilter<Event>
        {
            private readonly string projectDocumentIdPrefix;
            private readonly string environmentDocumentIdPrefix;
            private readonly string tenantDocumentIdPrefix;
            private readonly OptimizedEventPermissionQueryFeatureToggle optimizedEventPermissionQueryFeatureToggle;

            public EventPermissionRequiredCanViewFilters(
                string projectDocumentIdPrefix,
                string environmentDocumentIdPrefix,
                string tenantDocumentIdPrefix,
                OptimizedEventPermissionQueryFeatureToggle optimizedEventPermissionQueryFeatureToggle)
            {
                this.projectDocumentIdPrefix = projectDocumentIdPrefix;
                this.environmentDocumentIdPrefix = environmentDocumentIdPrefix;
                this.tenantDocumentIdPrefix = tenantDocumentIdPrefix;
                this.optimizedEventPermissionQueryFeatureToggle = optimizedEventPermissionQueryFeatureToggle;
            }

            /// <summary>
            /// Builds a database-side predicate from every restricted EventView grant of the
            /// principal; a null result carries no condition on events.
            /// </summary>
            public Expression<Func<Event, bool>> CreateExpressionFilterConditionFor(ISpacePartitionPrincipal principal, IQueryFactory queryFactory)
            {
                // The toggle is read synchronously with no cancellation; when it is on, this
                // per-partition path throws InvalidOperationException instead of returning a
                // predicate.
                if (optimizedEventPermissionQueryFeatureToggle.IsEnabled(CancellationToken.None).AsSync())
                {
                    throw new InvalidOperationException("Per-partition event filter expressions are disabled.");
                }

                return CustomizeEventsExpression(projectDocumentIdPrefix,
                                                 environmentDocumentIdPrefix,
                                                 tenantDocumentIdPrefix,
                                                 principal.GetRestrictions(Permission.EventView).ToArray());
            }

            /// <summary>
            /// Collects the event's project, environment and tenant ids, then tries every
            /// combination against EventView and allows on the first authorized one.
            /// </summary>
            public RestrictionResult ShouldInclude(Event model, ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
            {
                var projectIds = model.RelatedDocumentIds.Where(id => id.StartsWith(projectDocumentIdPrefix + "-"))
                                      .Select(id => id.ToProjectId())
                                      .ToList();

                // The event's own ProjectId joins the ids taken from RelatedDocumentIds;
                // duplicates and blank values are removed next.
                if (model.ProjectId is not null)
                    projectIds.Add(model.ProjectId);

                // Only project ids are screened for blank values; the environment and tenant lists
                // below are just de-duplicated.
                projectIds = projectIds.Where(x => !string.IsNullOrWhiteSpace(x.Value))
                                      .Distinct()
                                      .ToList();

                var environmentIds = model.RelatedDocumentIds
                                          .Where(id => id.StartsWith(environmentDocumentIdPrefix + "-"))
                                          .Select(x => x.ToDeploymentEnvironmentId())
                                          .ToList();

                if (model.EnvironmentId is not null)
                    environmentIds.Add(model.EnvironmentId);

                environmentIds = environmentIds.Distinct().ToList();

                var tenantIds = model.RelatedDocumentIds.Where(id => id.StartsWith(tenantDocumentIdPrefix + "-"))
                                     .Select(id => id.ToTenantId())
                                     .ToList();

                if (model.TenantId is not null)
                    tenantIds.Add(model.TenantId);

                tenantIds = tenantIds.Distinct().ToList();

                // Each helper narrows the permission query to one scope value, or to any value of
                // that scope.
                Func<PermissionsScopeQueryBuilder, PermissionsQueryBuilderWithScope> ForProject(ProjectId projectId) => (j) => j.ForProject(projectId);
                Func<PermissionsScopeQueryBuilder, PermissionsQueryBuilderWithScope> ForEnvironment(DeploymentEnvironmentId environmentId) => (k) => k.ForEnvironment(environmentId);
                Func<PermissionsScopeQueryBuilder, PermissionsQueryBuilderWithScope> ForTenant(TenantId tenantId) => (l) => l.ForTenant(tenantId);
                Func<PermissionsScopeQueryBuilder, PermissionsQueryBuilderWithScope> ForAnyProject() => (m) => m.ForAnyProject();
                Func<PermissionsScopeQueryBuilder, PermissionsQueryBuilderWithScope> ForAnyEnvironment() => (n) => n.ForAnyEnvironment();
                Func<PermissionsScopeQueryBuilder, PermissionsQueryBuilderWithScope> ForAnyTenant() => (o) => o.ForAnyTenant();

                // DefaultIfEmpty puts the "any" matcher in place of an empty list, so each loop
                // level runs at least once. With 2 projects, 1 environment and no tenants, 2 × 1 ×
                // 1 = 2 checks run: (P1, E1, any tenant) and (P2, E1, any tenant).
                foreach (var projectMatcher in projectIds.Select(ForProject).DefaultIfEmpty(ForAnyProject()))
                {
                    foreach (var environmentMatcher in environmentIds.Select(ForEnvironment).DefaultIfEmpty(ForAnyEnvironment()))
                    {
                        foreach (var tenantMatcher in tenantIds.Select(ForTenant).DefaultIfEmpty(ForAnyTenant()))
                        {
                            // Each combination starts from a fresh EventView query and applies the
                            // project, then the environment, then the tenant scope.
                            var permissionsQuery = tenantMatcher(environmentMatcher(projectMatcher(principal.When.Using(Permission.EventView))));
                            var permissionResult = permissionsQuery.CheckIfIsAuthorized();
                            // One authorized combination is enough to show the event, so a grant
                            // covering any one of its projects, with any one of its environments
                            // and tenants, suffices.
                            if (permissionResult) return RestrictionResult.Allow();
                        }
                    }
                }

                // Reached only after every combination has failed the check.
                return RestrictionResult.Veto(Permission.EventView, $"You don't have the required permission to view this event");
            }
        }

        /// <summary>
        /// Turns one scope grant into a predicate over RelatedDocumentIds. A null grant, or one
        /// whose Apply takes the first branch (the branch CustomizeEventsExpression treats as
        /// space-wide), yields null, which the caller drops so it adds no condition.
        /// </summary>
        static Expression<Func<Event, bool>> CreateRestrictionExpressionWithOperation(string scopedDocumentIdPrefix,
                                                                                      IGrantForSpecificScope<object> grant)
        {
            return grant?.Apply(() => null,
                                restrictedIds =>
                                {
                                    // An empty restricted set only lets through events that
                                    // reference no document of this scope.
                                    if (restrictedIds.Count == 0)
                                    {
                                        var emptyLikeParam = "%|" + scopedDocumentIdPrefix + "-%";
                                        return e => !EF.Functions.Like((string)(object)e.RelatedDocumentIds, emptyLikeParam);
                                    }

                                    // The event passes if RelatedDocumentIds contains any allowed
                                    // id, or if it references no document of this scope. For
                                    // example, allowed {X-1, X-2} with prefix X gives
                                    // Contains(X-1) OR Contains(X-2) OR NOT LIKE '%|X-%'.
                                    Expression<Func<Event, bool>> expression = null;
                                    foreach (var id in restrictedIds)
                                        expression = expression.CombineWithOr(e => e.RelatedDocumentIds.Contains(id));

                                    // The cast through object lets the property be handed to
                                    // EF.Functions.Like as a string; the pattern matches a pipe
                                    // followed by any id of this scope.
                                    var likeParam = "%|" + scopedDocumentIdPrefix + "-%";
                                    return expression.CombineWithOr(e => !EF.Functions.Like((string)(object)e.RelatedDocumentIds, likeParam));
                                });
        }

        /// <summary>
        /// Combines one predicate per restricted grant with OR, each predicate being the AND of its
        /// environment, project and tenant clauses. An event therefore passes if some single grant
        /// admits it in all three scopes. With no grants the loop never runs and the result is
        /// null.
        /// </summary>
        internal static Expression<Func<Event, bool>> CustomizeEventsExpression(string projectDocumentIdPrefix,
                                                                                 string environmentDocumentIdPrefix,
                                                                                 string tenantDocumentIdPrefix,
                                                                                 IEnumerable<RestrictedGrant> grants)
        {
            Expression<Func<Event, bool>> combinedExpression = null;
            foreach (var restrictedGrant in grants)
            {
                // This is true only when all three grants are non-null and take Apply's first
                // branch, so the early return fires for a grant that is unrestricted in every
                // scope.
                var allGrantsPresent = new IGrantForSpecificScope<object>[]
                    {
                        restrictedGrant.GrantForProjects,
                        restrictedGrant.GrantForEnvironments,
                        restrictedGrant.GrantForTenants
                    }.All(g => g != null &&
                               g.Apply(
                                   () => true,
                                   _ => false));

                //if any grant is from space, don't return expression.
                if (allGrantsPresent)
                    return null;

                // Clauses run in environment, project, tenant order; a null clause from a missing
                // or unrestricted scope grant is skipped, so that scope doesn't constrain the
                // event.
                var clauses = new List<Expression<Func<Event, bool>>>
                              {
                                  CreateRestrictionExpressionWithOperation(environmentDocumentIdPrefix, restrictedGrant.GrantForEnvironments),
                                  CreateRestrictionExpressionWithOperation(projectDocumentIdPrefix, restrictedGrant.GrantForProjects),
                                  CreateRestrictionExpressionWithOperation(tenantDocumentIdPrefix, restrictedGrant.GrantForTenants)
                              };

                Expression<Func<Event, bool>> grantExpression = null;
                foreach (var clause in clauses.WhereNotNull())
                    grantExpression = grantExpression.CombineWithAnd(clause);

                // Example: a grant with projects {P-1}, any environment and tenants {T-2} adds
                // (has P-1 or no project) AND (has T-2 or no tenant) as one alternative.
                combinedExpression = combinedExpression.CombineWithOr(grantExpression);
            }

            return combinedExpression;
        }
    }
}
