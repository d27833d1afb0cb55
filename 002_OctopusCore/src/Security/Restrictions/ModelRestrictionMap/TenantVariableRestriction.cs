/*
 * Decides who may view, create, update and delete tenant variables, checking TenantEdit,
 * VariableEdit, ProjectView and EnvironmentView against the variable's tenant, projects and
 * environments. Both the create/update/delete checks and the nested view filter hand the variable
 * to the shared TenantVariableOwnerProvider, which picks one of two lambdas: one reads OwnerId as
 * a single project, the other covers every project the tenant is connected to. When a variable has
 * no environment scopes, both fall back to the environments the loaded tenant links to its
 * projects. The view filter builds a query expression from the principal's grants and also judges
 * single documents in ShouldInclude.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.Variables;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    [ApplicableSpacePermissions(Permission.VariableEdit, PermissionScoping.Projects | PermissionScoping.Tenants | PermissionScoping.Environments),
    ]
    public partial class TenantVariableRestriction : SpaceDocumentRestriction<TenantVariable>
    {
        /// <summary>
        /// Passed on to every filter that CanViewFilters creates, so editing and viewing choose
        /// between the two owner branches the same way.
        /// </summary>
        readonly TenantVariableOwnerProvider ownersProvider;

        public TenantVariableRestriction(TenantVariableOwnerProvider ownersProvider)
        {
            this.ownersProvider = ownersProvider;
        }

        public override IRestrictionFilter<TenantVariable, ISpacePartitionPrincipal> CanViewFilters => new TenantVariableRestrictionFilter(ownersProvider);

        /// <summary>
        /// Document-type viewing asks only for TenantView; project and environment limits are
        /// applied per document by the filter.
        /// </summary>
        public override RestrictionResult CanViewDocumentType(ISpacePartitionPrincipal principal) => principal.HasPermission(Permission.TenantView);

        /// <summary>
        /// Each later permission is passed as a lambda, so it is only reached through And after the
        /// checks before it.
        /// </summary>
        public override RestrictionResult CanDeleteDocumentType(ISpacePartitionPrincipal principal) => 
            principal.HasPermission(Permission.ProjectView)
                .And(() => principal.HasPermission(Permission.EnvironmentView))
                .And(() => principal.HasPermission(Permission.TenantEdit))
                .And(() => principal.HasPermission(Permission.VariableEdit));

        /// <summary>
        /// Delete, create and update all go through the same rule, so changing it changes all
        /// three.
        /// </summary>
        public override RestrictionResult CanDelete(TenantVariable model, ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            return HasTenantEditAndVariableEdit(model, principal, queryExecutor);
        }

        public override RestrictionResult CanCreate(TenantVariable model, ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            return HasTenantEditAndVariableEdit(model, principal, queryExecutor);
        }

        public override RestrictionResult CanUpdate(TenantVariable model, ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            return HasTenantEditAndVariableEdit(model, principal, queryExecutor);
        }

        /// <summary>
        /// Checks run in order: TenantEdit on the variable's tenant, VariableEdit in general, then
        /// the owner-specific checks inside the provider's chosen lambda.
        /// </summary>
        RestrictionResult HasTenantEditAndVariableEdit(TenantVariable model, ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            return HasTenantEdit(model, principal)
                .And(() => principal.HasPermission(Permission.VariableEdit))
                .And(() => ownersProvider.UsingProjectOwner(
                        model,
                        () =>
                        {
                            // The tenant is loaded to find which environments it links to each
                            // project, used when the variable carries no scopes.
                            var tenant = queryExecutor.LoadRequired<Tenant>(model.TenantId.Value);

                            var projectId = model.OwnerId.ToProjectId();
                            var environmentIds = model.VariableScopes.Select(vs => vs.EnvironmentId).ToArray();
                            // Example: a variable with no scopes, for project P on a tenant
                            // linking P to E1 and E2, is checked against [E1, E2].
                            if (!environmentIds.Any())
                            {
                                var environmentsForThisProject = tenant.GetProjectEnvironments().Where(pe => pe.Key == projectId);
                                environmentIds = environmentsForThisProject.SelectMany(pe => pe.Value).ToArray();
                            }

                            // ProjectView is checked before EnvironmentView, and the first veto is
                            // returned as is, so the caller sees which permission was missing.
                            var projectViewResult = HasProjectView(projectId, principal);
                            if (projectViewResult.IsVetoed)
                            {
                                return projectViewResult;
                            }

                            var environmentViewResult = HasEnvironmentsView(environmentIds, principal);
                            if (environmentViewResult.IsVetoed)
                            {
                                return environmentViewResult;
                            }

                            // The final VariableEdit check is narrowed to this tenant, project and
                            // environment set together.
                            return principal.When
                                .Using(Permission.VariableEdit)
                                .ForEnvironments(environmentIds)
                                .ForProject(projectId)
                                .ForTenant(model.TenantId)
                                .GetAuthorizationResult()
                                .ToRestrictionResult(Permission.VariableEdit);
                        },
                        () =>
                        {
                            // This lambda treats the variable as spanning all projects connected
                            // to the tenant, so each of them has to pass.
                            var tenant = queryExecutor.LoadRequired<Tenant>(model.TenantId.Value);
                            var connectedProjects = tenant.GetConnectedProjectIds().ToArray();
                            // Aggregation starts from Allow, so a tenant with no connected
                            // projects passes this step; any single veto makes the combined result
                            // vetoed.
                            var projectViewResult = connectedProjects
                                .Select(p => HasProjectView(p, principal))
                                .Aggregate(RestrictionResult.Allow(), 
                                    (p,c) => p.And(c));

                            if (projectViewResult.IsVetoed)
                            {
                                return projectViewResult;
                            }

                            var environmentIds = model.VariableScopes.Select(vs => vs.EnvironmentId).ToArray();
                            if (!environmentIds.Any())
                            {
                                // Without scopes, the environments of all the tenant's projects
                                // are merged; Distinct drops an environment shared by two
                                // projects.
                                environmentIds = tenant.GetProjectEnvironments().SelectMany(pe => pe.Value).Distinct().ToArray();
                            }

                            var environmentViewResult = HasEnvironmentsView(environmentIds, principal);
                            if (environmentViewResult.IsVetoed)
                            {
                                return environmentViewResult;
                            }

                            // VariableEdit is checked once per connected project with the same
                            // environment set, and all results are combined with And.
                            var authResult = connectedProjects.Select(pId =>
                                    principal.When
                                        .Using(Permission.VariableEdit)
                                        .ForEnvironments(environmentIds)
                                        .ForProject(pId)
                                        .ForTenant(model.TenantId)
                                        .GetAuthorizationResult()
                                        .ToRestrictionResult(Permission.VariableEdit))
                                .Aggregate(RestrictionResult.Allow(), (p, c) => p.And(c));

                            // Any failure is replaced by one veto explaining that every connected
                            // project and environment is needed, instead of the first specific
                            // result.
                            if (!authResult.IsAllowed)
                            {
                                return RestrictionResult.Veto("You can't modify Common Variables because you don't have access to all projects and/or all environments this tenant is connected to.");
                            }

                            return authResult;
                        }
                    )
                );
        }


        static RestrictionResult HasTenantEdit(TenantVariable model, ISpacePartitionPrincipal principal)
        {
            return principal.When
                .Using(Permission.TenantEdit)
                .ForTenant(model.TenantId)
                .GetAuthorizationResult()
                .ToRestrictionResult(Permission.TenantEdit);
        }

        static RestrictionResult HasProjectView(ProjectId projectId, ISpacePartitionPrincipal principal)
        {
            return principal.When
                .Using(Permission.ProjectView)
                .ForProject(projectId)
                .GetAuthorizationResult()
                .ToRestrictionResult(Permission.ProjectView);
        }

        /// <summary>
        /// Checks one environment; the filter uses it to test environments one at a time.
        /// </summary>
        static RestrictionResult HasEnvironmentView(DeploymentEnvironmentId environmentId, ISpacePartitionPrincipal principal)
        {
                return principal.When
                .Using(Permission.EnvironmentView)
                .ForEnvironment(environmentId)
                .GetAuthorizationResult()
                .ToRestrictionResult(Permission.EnvironmentView);
        }

        /// <summary>
        /// Checks the whole environment set in one authorization query, unlike the filter's
        /// per-environment test.
        /// </summary>
        static RestrictionResult HasEnvironmentsView(DeploymentEnvironmentId[] environmentIds, ISpacePartitionPrincipal principal)
        {
            return principal.When
                .Using(Permission.EnvironmentView)
                .ForEnvironments(environmentIds)
                .GetAuthorizationResult()
                .ToRestrictionResult(Permission.EnvironmentView);
        }

        public partial class TenantVariableRestrictionFilter : ISpacePartitionRestrictionFilter<TenantVariable>
        {
            readonly TenantVariableOwnerProvider ownersProvider;

            public TenantVariableRestrictionFilter(TenantVariableOwnerProvider ownersProvider)
            {
                this.ownersProvider = ownersProvider;
            }

            /// <summary>
            /// A static, writable field, so a change applies to every filter instance at once.
            /// </summary>
            public static int ProjectToProjectGroupThreshold = 1000;

            /// <summary>
            /// Builds a query-side condition: a tenant condition from TenantView grants, joined
            /// with And to the project and environment condition.
            /// </summary>
            public Expression<Func<TenantVariable, bool>> CreateExpressionFilterConditionFor(ISpacePartitionPrincipal principal, IQueryFactory queryFactory)
            {
                // Only grant sets that are present are kept, since null grant sets are dropped
                // before the unrestricted test.
                var tenantViewGrants = principal.GetRestrictions(Permission.TenantView)
                    .Select(g => g.GrantForTenants)
                    .WhereNotNull()
                    .ToList();

                var projectViewGrants = principal.GetRestrictions(Permission.ProjectView)
                    .Select(g => g.GrantForProjects)
                    .WhereNotNull()
                    .ToList();

                var environmentViewGrants = principal.GetRestrictions(Permission.EnvironmentView)
                    .Select(g => g.GrantForEnvironments)
                    .WhereNotNull()
                    .ToList();

                Expression<Func<TenantVariable, bool>> filterTenant = null;
                // filterTenant stays null when TenantView is unrestricted, so no tenant condition
                // is built.
                if (!tenantViewGrants.IsUnrestricted())
                {
                    // Example: grants restricted to tenants T1 and T2 keep only variables whose
                    // TenantId is T1 or T2.
                    var viewableTenantIds = tenantViewGrants.GetAllRestrictedIds().Select(id => id.ToTenantId());
                    filterTenant = tv =>
                        viewableTenantIds.Contains(tv.TenantId);
                }

                var filterProjectOrEnvironmentIfRequired = FilterByProjectsAndEnvironments(queryFactory, projectViewGrants, environmentViewGrants);

                return filterTenant.CombineWithAnd(filterProjectOrEnvironmentIfRequired);
            }

            /// <summary>
            /// Per-document view check: TenantView on the variable's tenant first, then the
            /// owner-specific project and environment checks.
            /// </summary>
            public RestrictionResult ShouldInclude(TenantVariable model, ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
            {
                return this.HasTenantView(model, principal)
                    .And(() => ownersProvider.UsingProjectOwner(
                        model,
                        () =>
                        {
                            var tenant = queryExecutor.LoadRequired<Tenant>(model.TenantId.Value);
                            var projectId = model.OwnerId.ToProjectId();
                            var environmentIds = model.VariableScopes.Select(vs => vs.EnvironmentId).ToArray();
                            if (!environmentIds.Any())
                            {
                                var environmentsForThisProject = tenant.GetProjectEnvironments().Where(pe => pe.Key == projectId);
                                environmentIds = environmentsForThisProject.SelectMany(pe => pe.Value).ToArray();
                            }

                            // Unlike editing, viewing needs ProjectView plus view access to at
                            // least one of the environments, not a single check over the set.
                            return HasProjectView(projectId, principal)
                                .And(() => GetRestrictionResults(environmentIds, principal)
                                    .AnyAreAllowed());
                        },
                        () =>
                        {
                            var tenant = queryExecutor.LoadRequired<Tenant>(model.TenantId.Value);
                            // Every connected project needs ProjectView; this aggregate is built
                            // eagerly, before the environment check.
                            var requiredProjectRestritions = tenant.GetConnectedProjectIds()
                                .Select(p => HasProjectView(p, principal))
                                .Aggregate(RestrictionResult.Allow(), 
                                    (p,c) => p.And(c));

                            var environmentIds = model.VariableScopes.Select(vs => vs.EnvironmentId).ToArray();
                            if (!environmentIds.Any())
                            {
                                // No Distinct here; a repeated environment only adds a duplicate
                                // result, which cannot change an any-allowed test.
                                environmentIds = tenant.GetProjectEnvironments().SelectMany(pe => pe.Value).ToArray();
                            }

                            return requiredProjectRestritions
                                .And(() => GetRestrictionResults(environmentIds, principal).AnyAreAllowed());
                        }));
            }

            RestrictionResult HasTenantView(TenantVariable model, ISpacePartitionPrincipal principal)
            {
                return principal.When
                    .Using(Permission.TenantView)
                    .ForTenant(model.TenantId)
                    .GetAuthorizationResult()
                    .ToRestrictionResult(Permission.TenantView);
            }
            
            /// <summary>
            /// Yields one result per environment so the caller can accept the document if any
            /// environment is viewable.
            /// </summary>
            IEnumerable<RestrictionResult> GetRestrictionResults(DeploymentEnvironmentId[] environmentIds, ISpacePartitionPrincipal principal)
            {
                // An empty environment list yields a single Allow, so a variable whose tenant has
                // no environments still passes AnyAreAllowed; the loop below then yields nothing.
                if (environmentIds.None())
                {
                    yield return RestrictionResult.Allow();
                }

                foreach (var environmentId in environmentIds)
                {
                    yield return HasEnvironmentView(environmentId, principal);
                }
            }
        }
    }
}
