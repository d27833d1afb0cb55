/*
 * Controls which Event records a principal may see, for space partitions, the system partition and
 * queries across all partitions. The space rule hands the check to a custom restriction type. The
 * system rule requires a view permission for reads and leaves edit, create and delete open. The
 * all-partitions filter either matches everything or keeps only events whose id appears in a
 * subquery of scope permutations that match the principal's permission scopes.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using Octopus.Core.Model.Events;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.TinyTypes;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class EventRelatedSpaceDocumentRestrictionDefinition : RelatedDocumentRestrictionDefinition<EventRelatedDocument, int>
    {
    }

    public class EventSpaceRestrictionDefinition : SpaceDocumentRestrictionDefinition<Event, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<Event, string> restrictionBuilder)
        {
            return restrictionBuilder.AddCustomRestriction<SpaceEventPermissionRequiredRestriction>();
        }
    }

    public class EventSystemRestrictionDefinition : SystemDocumentRestrictionDefinition<Event, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<Event, string> restrictionBuilder)
        {
            // Only viewing is gated here; edits, creates and deletes need no permission.
            return restrictionBuilder.AddConventionalRestriction(conventions =>
                conventions.View(Permission.EventView)
                    .EditIsUnrestricted()
                    .CreateIsUnrestricted()
                    .DeleteIsUnrestricted());
        }
    }

    public class EventAllPartitionsFilter : IAllPartitionsFilter<Event>
    {
        public Expression<Func<Event, bool>> GetFilter(Model.Users.IRootPrincipal principal, IQueryFactory queryFactory)
        {
            // System runners and impersonated users holding every permission skip the scope
            // subquery entirely.
            if (principal.IsSystemRunner().IsAuthorized || principal.IsImpersonatedUserWithAllPermissions())
            {
                return RestrictionExpressions.MatchAll<Event>();
            }

            // A permutation is kept when its space, project, environment and tenant all equal
            // those of a single scope row belonging to this user with permission value 33.
            IQueryable<EventScopePermutation> eventScopeQuery = queryFactory.Query<EventScopePermutation>().Where(esp => queryFactory.Query<UserPermissionScope>().Any(ups =>
                esp.SpaceId == ups.SpaceId
                && esp.ProjectId == ups.ProjectId
                && esp.EnvironmentId == ups.EnvironmentId
                && esp.TenantId == ups.TenantId
                && (int)ups.Permission == 33
                && ups.UserId == principal.Id));

            // An event with no matching permutation id is filtered out.
            return ev => eventScopeQuery.Select(esp => esp.Id).Contains(ev.Id);
        }
    }
}
