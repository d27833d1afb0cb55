using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Octopus.Core.Extensions;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.Variables;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    /// <summary>
    /// Rights on a variable set follow the kind of owner it has: a project, a library variable set,
    /// a deployment, a runbook run or a process template project.
    /// </summary>
    public class VariableSetRestriction<TVariableSet> : SpaceDocumentRestriction<TVariableSet> where TVariableSet : VariableSet
    {
        readonly VariableSetOwnerProvider ownerProvider;
        private readonly IOctopusQueryExecutor queryExecutor;

        public VariableSetRestriction(VariableSetOwnerProvider ownerProvider, IOctopusQueryExecutor queryExecutor)
        {
            this.ownerProvider = ownerProvider;
            this.queryExecutor = queryExecutor;
        }

        /// <summary>
        /// Narrows list queries to the sets the principal may see. ShouldInclude then checks each
        /// loaded row again.
        /// </summary>
        public override IRestrictionFilter<TVariableSet, ISpacePartitionPrincipal> CanViewFilters => new VariableSetFilters(ownerProvider);

        /// <summary>
        /// Type-level check only. Holding either view permission anywhere is enough to reach the
        /// per-owner checks.
        /// </summary>
        public override RestrictionResult CanViewDocumentType(ISpacePartitionPrincipal principal)
        {
            // CanView can be true if any CanView variable is true.
            return principal.HasPermission(Permission.LibraryVariableSetView)
                .Or(() => principal.HasPermission(Permission.VariableView));
        }

        // Delete and Update are currently the same.
        public override RestrictionResult CanDelete(TVariableSet model, ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            return CanUpdate(model, principal, queryExecutor);
        }

        /// <summary>
        /// Library variable sets need LibraryVariableSetEdit, with no project scope. Every other
        /// owner needs VariableEdit on the owning project. For deployments and runbook runs, that
        /// is the project named by their ProjectId.
        /// </summary>
        public override RestrictionResult CanUpdate(TVariableSet model, ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            return ownerProvider.UsingOwner(model, queryExecutor,
                project => principal.When.Using(Permission.VariableEdit).ForProject(project).ForAnyEnvironment().ForAnyTenant().GetAuthorizationResult()
                    .ToRestrictionResult(Permission.VariableEdit),
                libraryVariableSet => principal.When.Using(Permission.LibraryVariableSetEdit).ForAnyEnvironment().ForAnyTenant().GetAuthorizationResult()
                    .ToRestrictionResult(Permission.LibraryVariableSetEdit),
                deployment => principal.When.Using(Permission.VariableEdit).ForProject(deployment.ProjectId).ForAnyEnvironment().ForAnyTenant()
                    .GetAuthorizationResult().ToRestrictionResult(Permission.VariableEdit),
                runbookRun => principal.When.Using(Permission.VariableEdit).ForProject(runbookRun.ProjectId).ForAnyEnvironment().ForAnyTenant()
                    .GetAuthorizationResult().ToRestrictionResult(Permission.VariableEdit),
                project => principal.When.Using(Permission.VariableEdit).ForProject(project).ForAnyEnvironment().ForAnyTenant().GetAuthorizationResult()
                    .ToRestrictionResult(Permission.VariableEdit));
        }

        /// <summary>
        /// Creating a set needs the same right as editing one with the same owner.
        /// </summary>
        public override RestrictionResult CanCreate(TVariableSet model, ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            return CanUpdate(model, principal, queryExecutor);
        }

        /// <summary>
        /// Builds the SQL-side filter and the in-memory per-row check used when listing variable
        /// sets.
        /// </summary>
        class VariableSetFilters : ISpacePartitionRestrictionFilter<TVariableSet>
        {
            readonly VariableSetOwnerProvider ownerProvider;

            public VariableSetFilters(VariableSetOwnerProvider ownerProvider)
            {
                this.ownerProvider = ownerProvider;
            }

            /// <summary>
            /// The filter is an OR of OwnerId-IN-subquery conditions, one per owner kind. A branch
            /// the principal has no grant for gives null and is left out.
            /// </summary>
            public Expression<Func<TVariableSet, bool>> CreateExpressionFilterConditionFor(ISpacePartitionPrincipal principal, IQueryFactory queryFactory)
            {
                // null means the filter condition was specified, but no rows match (empty IN sub query will do that)
                // We ignore these filters, because we would rather err on the side of displaying too little information, rather than too much.
                var (canViewAllProjects, restrictedProjects, hasLibraryVariableSetView) = GetVariableRestrictionInformationForPrincipal(principal);

                var commonProjectRestrictionsQuery = CommonProjectRestrictionsQueryFor();
                var libraryVariableSetRestrictedQuery = LibraryVariableSetRestrictedQuery();
                var deploymentRestrictionsQuery = DeploymentRestrictionsQuery();
                var runbookRunRestrictionsQuery = RunbookRunRestrictionsQuery();

                // When every branch is null, the ?? turns the result into MatchNone, so the list
                // is empty rather than unfiltered.
                return commonProjectRestrictionsQuery
                           .CombineWithOr(libraryVariableSetRestrictedQuery)
                           .CombineWithOr(deploymentRestrictionsQuery)
                           .CombineWithOr(runbookRunRestrictionsQuery)
                       ?? RestrictionExpressions.MatchNone<TVariableSet>();

                Expression<Func<TVariableSet, bool>>? CommonProjectRestrictionsQueryFor()
                {
                    // With no unscoped grant and no scoped projects, no project-owned set can be
                    // visible.
                    if (!canViewAllProjects && restrictedProjects.None())
                        return null;

                    //This avoids having to build a potentially very large IN condition which could exceed the maximum number of query params for MS SQL
                    var queryable = queryFactory.Query<Project>();
                    if (!canViewAllProjects)
                    {
                        // Scoped grants limit the subquery to the listed projects. An unscoped
                        // grant leaves it over all projects.
                        queryable = queryable.Where(p => restrictedProjects.Contains(p.Id));
                    }

                    return OwnerSubquery.CreateFilter(queryable.Select(p => p.Id));
                }

                Expression<Func<TVariableSet, bool>>? LibraryVariableSetRestrictedQuery()
                {
                    // Library sets are not project-scoped. Any LibraryVariableSetView grant
                    // exposes all of them.
                    if (!hasLibraryVariableSetView)
                        return null;

                    //This avoids having to build a potentially very large IN condition which could exceed the maximum number of query params for MS SQL
                    var queryable = queryFactory.Query<LibraryVariableSet>();

                    return OwnerSubquery.CreateFilter(queryable.Select(lvs => lvs.Id));
                }

                Expression<Func<TVariableSet, bool>>? DeploymentRestrictionsQuery()
                {
                    if (!canViewAllProjects && restrictedProjects.None())
                        return null;

                    //This avoids having to build a potentially very large IN condition which could exceed the maximum number of query params for MS SQL
                    var queryable = queryFactory.Query<Deployment>();
                    if (!canViewAllProjects)
                    {
                        // Deployment.ProjectId is compared as a project id type, so the string
                        // references are converted first.
                        var restrictedProjectIds = restrictedProjects.Select(r => r.ToProjectId());
                        queryable = queryable.Where(r => restrictedProjectIds.Contains(r.ProjectId));
                    }

                    // Deployment ids are a typed id. The subquery must yield the string value to
                    // match OwnerId.
                    return OwnerSubquery.CreateFilter(queryable.Select(r => r.Id.Value));
                }

                Expression<Func<TVariableSet, bool>>? RunbookRunRestrictionsQuery()
                {
                    if (!canViewAllProjects && restrictedProjects.None())
                        return null;

                    //This avoids having to build a potentially very large IN condition which could exceed the maximum number of query params for MS SQL
                    var queryable = queryFactory.Query<RunbookRun>();
                    if (!canViewAllProjects)
                    {
                        var restrictedProjectIds = restrictedProjects.Select(r => r.ToProjectId());
                        queryable = queryable.Where(r => restrictedProjectIds.Contains(r.ProjectId));
                    }

                    return OwnerSubquery.CreateFilter(queryable.Select(r => r.Id));
                }
            }

            /// <summary>
            /// Per-row check that mirrors CanUpdate but uses the view permissions.
            /// </summary>
            public RestrictionResult ShouldInclude(TVariableSet model, ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
            {
                return ownerProvider.UsingOwner(model, queryExecutor,
                    project => principal.When.Using(Permission.VariableView).ForProject(project).ForAnyEnvironment().ForAnyTenant().GetAuthorizationResult()
                        .ToRestrictionResult(Permission.VariableView),
                    _ => principal.When.Using(Permission.LibraryVariableSetView).ForAnyEnvironment().ForAnyTenant().GetAuthorizationResult()
                        .ToRestrictionResult(Permission.LibraryVariableSetView),
                    deployment => principal.When.Using(Permission.VariableView).ForProject(deployment.ProjectId).ForAnyTenant().ForAnyEnvironment()
                        .GetAuthorizationResult().ToRestrictionResult(Permission.VariableView),
                    runbookRun => principal.When.Using(Permission.VariableView).ForProject(runbookRun.ProjectId).ForAnyTenant().ForAnyEnvironment()
                        .GetAuthorizationResult().ToRestrictionResult(Permission.VariableView),
                    project => principal.When.Using(Permission.VariableView).ForProject(project).ForAnyEnvironment().ForAnyTenant().GetAuthorizationResult()
                        .ToRestrictionResult(Permission.VariableView));
            }

            /// <summary>
            /// Returns: whether any VariableView grant covers all projects; the union of projects
            /// named by scoped grants; and whether any LibraryVariableSetView grant exists.
            /// </summary>
            private static (bool canViewAll, ReferenceCollection restrictedProjects, bool hasLibraryView) GetVariableRestrictionInformationForPrincipal(ISpacePartitionPrincipal principal)
            {
                var grantsForProjects = principal.GetRestrictions(Permission.VariableView)
                    .Select(g => g.GrantForProjects)
                    .ToList();
                // This inner query looks against all the scopes we're restricted to view. If we're in one of those
                // scopes then we should have unfettered access to view the content, so we end up in a situation
                // were by we're using "hey would you just view everything for us then" instead of a subquery just to get restricted projects.
                // The short story is if you're not in the restricted projects we don't end up having to do an IN subquery so things get way faster
                // for those groups of users. 
                var canViewAllContent = grantsForProjects.Any(g => g.Apply(() => true, _ => false));

                // Unscoped grants add nothing here. Duplicates are kept. For example, scoped
                // grants {A,B} and {B,C} give A,B,B,C.
                var restrictedProjects = grantsForProjects
                    .Select(g => g.Apply(() => new ReferenceCollection(), scopedProjects => scopedProjects))
                    .Aggregate(new ReferenceCollection(), (p, c) => new ReferenceCollection(p.Concat(c)));

                var grantsForLibraryVariableSets = principal.GetRestrictions(Permission.LibraryVariableSetView);

                return (canViewAllContent, restrictedProjects, grantsForLibraryVariableSets.Any());
            }

            private static class OwnerSubquery
            {
                /// <summary>
                /// Resolves Queryable.Contains&lt;string&gt;(IQueryable&lt;string&gt;, string) once
                /// per closed type. The generic signature types are needed to pick the queryable
                /// overload out of the open generic methods.
                /// </summary>
                static readonly MethodInfo ContainsMethodInfo = typeof(System.Linq.Queryable)
                    .GetTypeInfo()
                    .GetRuntimeMethod("Contains", new[] { Type.MakeGenericSignatureType(typeof(IQueryable<>), Type.MakeGenericMethodParameter(0)), Type.MakeGenericMethodParameter(0) } )!
                    .MakeGenericMethod(typeof(string));

                /// <summary>
                /// Taken from the base VariableSet, so the getter fits every TVariableSet.
                /// </summary>
                static readonly MethodInfo OwnerPropertyGetter = typeof(VariableSet).GetProperty(nameof(VariableSet.OwnerId))!.GetMethod!;

                /// <summary>
                /// Builds p =&gt; ownerSubQuery.Contains(p.OwnerId). Because the subquery stays an
                /// expression, it is translated as an IN subquery rather than a list of parameters.
                /// </summary>
                public static Expression<Func<TVariableSet, bool>> CreateFilter(IQueryable<string> ownerSubQuery)
                {
                    var pe = Expression.Parameter(typeof(TVariableSet), "p");

                    var ownerProperty = Expression.Property(pe, OwnerPropertyGetter);

                    var containsMethodExpression =
                        Expression.Call(null, ContainsMethodInfo, ownerSubQuery.Expression, ownerProperty);

                    return Expression.Lambda<Func<TVariableSet, bool>>(containsMethodExpression, true, pe);
                }
            }
        }
    }
}
