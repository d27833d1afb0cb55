/*
 * Gives limited access to User documents. Viewing the User type and any individual user is
 * allowed, but a principal may update only their own record. This restriction never allows
 * creating or deleting users, whether at type level or for a single document. Unlike CanView,
 * which allows every user, CanViewFilters narrows listings to the record whose Id matches the
 * principal's converted Id.
 */
using System;
using System.Linq.Expressions;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.Permissions;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Security.Restrictions
{
    public class CanViewOrModifyYourself : ISystemDocumentRestriction<User>
    {
        public IRestrictionFilter<User, ISystemPartitionPrincipal> CanViewFilters => new UserIsYourselfRestrictionFilter();

        /// <summary>
        /// Type-level viewing is allowed unconditionally; any narrowing for listings comes only
        /// from CanViewFilters.
        /// </summary>
        public RestrictionResult CanViewDocumentType(ISystemPartitionPrincipal principal)
        {
            return RestrictionResult.Allow();
        }

        /// <summary>
        /// Deletion is vetoed at type level here and again per document in CanDelete.
        /// </summary>
        public RestrictionResult CanDeleteDocumentType(ISystemPartitionPrincipal principal)
        {
            return RestrictionResult.Veto("This restriction does not give you access to delete users");
        }

        public RestrictionResult CanView(User model, ISystemPartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            return RestrictionResult.Allow();
        }

        public RestrictionResult CanDelete(User model, ISystemPartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            return RestrictionResult.Veto("This restriction does not give you access to delete users");
        }

        /// <summary>
        /// Only updates are tied to identity here, by comparing User.Id rather than a separate
        /// owner field.
        /// </summary>
        public RestrictionResult CanUpdate(User model, ISystemPartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            if (!IsMe(model, principal))
            {
                return RestrictionResult.Veto("Can only modify yourself");
            }

            return RestrictionResult.Allow();
        }

        public RestrictionResult CanCreate(User model, ISystemPartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            return RestrictionResult.Veto("This restriction does not give you access to create users");
        }

        /// <summary>
        /// Example: a user whose Id equals the principal's Id after ToUserId gives true, so
        /// CanUpdate allows the update and ShouldInclude keeps that user.
        /// </summary>
        static bool IsMe(User user, ISystemPartitionPrincipal principal)
        {
            return user.Id == principal.Id.ToUserId();
        }

        class UserIsYourselfRestrictionFilter : ISystemPartitionRestrictionFilter<User>
        {
            /// <summary>
            /// The query-side form of IsMe; it limits listed users to the principal's own record.
            /// </summary>
            public Expression<Func<User, bool>> CreateExpressionFilterConditionFor(ISystemPartitionPrincipal principal, IQueryFactory queryFactory)
                => u => u.Id == principal.Id.ToUserId();

            public RestrictionResult ShouldInclude(User model, ISystemPartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
                => CanViewOrModifyYourself.IsMe(model, principal) ? RestrictionResult.Allow() : RestrictionResult.Veto("Can only view yourself");
        }
    }
}
