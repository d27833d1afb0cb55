/*
 * Decides in memory whether a principal may view a permission set request. A request is visible to
 * the user whose Id it carries and to holders of AdministerSystem or ConfigureServer. Anyone else
 * gets a veto with a reason.
 */
using System;
using System.Linq.Expressions;
using Octopus.Core.Model.Server;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap;

public class PermissionSetRequestRestriction : SystemDocumentRestriction<PermissionSetRequest>
{
    /// <summary>
    /// A fresh, stateless filter is returned on each access.
    /// </summary>
    public override IRestrictionFilter<PermissionSetRequest, ISystemPartitionPrincipal> CanViewFilters => new PermissionSetRequestViewFilter();

    class PermissionSetRequestViewFilter : ISystemPartitionRestrictionFilter<PermissionSetRequest>
    {
        public Expression<Func<PermissionSetRequest, bool>> CreateExpressionFilterConditionFor(ISystemPartitionPrincipal principal, IQueryFactory queryFactory)
        {
            // This filter offers no query expression, so callers must check each loaded request
            // through ShouldInclude.
            throw new NotImplementedException("Expression querying is not supported for this type");
        }

        public RestrictionResult ShouldInclude(PermissionSetRequest model, ISystemPartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            // The checks run in order. The cheap Id comparison comes first, and the two system
            // permission lookups run only when it fails.
            var isAuthorized = IsMe(model.Id, principal)
                               || principal.HasSystemPermission(Permission.AdministerSystem).IsAuthorized
                               || principal.HasSystemPermission(Permission.ConfigureServer).IsAuthorized;

            if (!isAuthorized)
                return RestrictionResult.Veto("Not authorised in an unrestricted way for view permission set for another user");

            return RestrictionResult.Allow();
        }

        static bool IsMe(UserId userId, ISystemPartitionPrincipal principal)
        {
            // The principal's Id is converted to a user Id so that it compares directly with the
            // request's Id.
            return userId == principal.Id.ToUserId();
        }
    }
}
