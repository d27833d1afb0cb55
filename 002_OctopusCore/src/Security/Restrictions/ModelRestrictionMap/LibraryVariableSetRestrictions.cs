/*
 * Custom restriction for library variable sets that gates viewing on LibraryVariableSetView and
 * updating on LibraryVariableSetEdit. The nested filter keeps the query condition and the
 * single-document check in agreement: both let every set through when view is allowed, and none
 * otherwise.
 */
using System;
using System.Linq.Expressions;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.Variables;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    /// <summary>
    /// Declares view and edit as the applicable permissions with environment and tenant scoping.
    /// The checks below call HasPermission with the permission alone.
    /// </summary>
    [ApplicableSpacePermissions(Permission.LibraryVariableSetView, Permission.LibraryVariableSetEdit, PermissionScoping.Environments | PermissionScoping.Tenants)]
    public class LibraryVariableSetRestrictions : SpaceDocumentRestriction<LibraryVariableSet>
    {
        /// <summary>
        /// A new filter instance is returned on each read of this property.
        /// </summary>
        public override IRestrictionFilter<LibraryVariableSet, ISpacePartitionPrincipal> CanViewFilters => new RawPackageFileFilter();
        public override RestrictionResult CanViewDocumentType(ISpacePartitionPrincipal principal)
        {
            return principal.HasPermission(Permission.LibraryVariableSetView);
        }

        public override RestrictionResult CanUpdate(LibraryVariableSet model, ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            return principal.HasPermission(Permission.LibraryVariableSetEdit);
        }

        class RawPackageFileFilter : ISpacePartitionRestrictionFilter<LibraryVariableSet>
        {
            public Expression<Func<LibraryVariableSet, bool>>? CreateExpressionFilterConditionFor(ISpacePartitionPrincipal principal, IQueryFactory queryFactory)
            {
                // Any result other than allowed, vetoed or otherwise, turns the query into
                // MatchNone, so no set is returned.
                if (!principal.HasPermission(Permission.LibraryVariableSetView).IsAllowed)
                {
                    return RestrictionExpressions.MatchNone<LibraryVariableSet>();
                }

                return RestrictionExpressions.MatchAll<LibraryVariableSet>();
            }

            public RestrictionResult ShouldInclude(LibraryVariableSet model, ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
            {
                if (!principal.HasPermission(Permission.LibraryVariableSetView).IsAllowed)
                {
                    // Mirrors the query branch for a single document. The veto names
                    // LibraryVariableSetView and passes null as its second argument.
                    return RestrictionResult.Veto(Permission.LibraryVariableSetView, null);
                }
                
                return RestrictionResult.Allow();
            }
        }
    }
}
