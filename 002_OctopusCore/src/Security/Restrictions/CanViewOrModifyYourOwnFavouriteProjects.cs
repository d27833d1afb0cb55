/*
 * Limits favourite-project records so that a principal can view, create, update or delete only
 * entries whose UserId matches their own Id after ToUserId conversion. Each of the four
 * per-document checks calls the shared IsMe comparison. When that comparison fails, the check
 * returns a veto with a message naming the action. For listings, CanViewFilters supplies a nested
 * filter that applies the same comparison in two places: as a query expression for storage, and in
 * ShouldInclude for a single loaded document.
 */
using System;
using System.Linq.Expressions;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.Permissions;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Security.Restrictions
{
    [NoApplicableSpacePermissions]
    public class CanViewOrModifyYourOwnFavouriteProjects : SpaceDocumentRestriction<UserFavouriteProject>
    {
        /// <summary>
        /// A fresh filter is built on every property read; it holds no state, so every instance
        /// behaves the same.
        /// </summary>
        public override IRestrictionFilter<UserFavouriteProject, ISpacePartitionPrincipal> CanViewFilters => new UserFavouriteProjectIsYoursRestrictionFilter();

        public override RestrictionResult CanView(UserFavouriteProject model, ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            // A record owned by anyone other than the calling principal is vetoed; the create,
            // update and delete checks below repeat this pattern with their own messages.
            if (!IsMe(model, principal))
            {
                return RestrictionResult.Veto("Can only view your own favourites");
            }

            return RestrictionResult.Allow();
        }

        public override RestrictionResult CanDelete(UserFavouriteProject model, ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            if (!IsMe(model, principal))
            {
                return RestrictionResult.Veto("Can only delete your own favourites");
            }

            return RestrictionResult.Allow();
        }

        public override RestrictionResult CanUpdate(UserFavouriteProject model, ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            if (!IsMe(model, principal))
            {
                return RestrictionResult.Veto("Can only modify your own favourites");
            }

            return RestrictionResult.Allow();
        }

        public override RestrictionResult CanCreate(UserFavouriteProject model, ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            if (!IsMe(model, principal))
            {
                return RestrictionResult.Veto("Can only create your own favourites");
            }

            return RestrictionResult.Allow();
        }

        /// <summary>
        /// Example: a record whose UserId converts to user A, checked for a principal whose Id also
        /// converts to A, gives true; for any other principal it gives false and the caller vetoes.
        /// </summary>
        static bool IsMe(UserFavouriteProject model, ISpacePartitionPrincipal principal)
        {
            return model.UserId == principal.Id.ToUserId();
        }

        class UserFavouriteProjectIsYoursRestrictionFilter : ISpacePartitionRestrictionFilter<UserFavouriteProject>
        {
            /// <summary>
            /// This expression repeats IsMe so that storage can filter rows; if the two drift
            /// apart, queried lists and single-document checks would disagree.
            /// </summary>
            public Expression<Func<UserFavouriteProject, bool>> CreateExpressionFilterConditionFor(ISpacePartitionPrincipal principal, IQueryFactory queryFactory)
                => model => model.UserId == principal.Id.ToUserId();

            /// <summary>
            /// The in-memory counterpart of the expression above reuses IsMe and vetoes with the
            /// same message as CanView.
            /// </summary>
            public RestrictionResult ShouldInclude(UserFavouriteProject model, ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
                => CanViewOrModifyYourOwnFavouriteProjects.IsMe(model, principal) ? RestrictionResult.Allow() : RestrictionResult.Veto("Can only view your own favourites");
        }
    }
}
