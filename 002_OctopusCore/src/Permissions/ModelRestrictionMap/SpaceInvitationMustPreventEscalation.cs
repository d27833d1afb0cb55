/*
 * Space-partition restriction that refuses to create or show an invitation whose teams would give
 * the inviter more access than they hold, delegating the decision to InvitationEscalationChecker.
 * Viewing works in two stages: a query-level filter that matches every invitation, then a
 * per-document ShouldInclude running the same escalation test as creation.
 */
using System;
using System.Linq.Expressions;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.Restrictions;
using Octopus.Core.Security.Permissions;
using Octopus.TinyTypes;

namespace Octopus.Core.Permissions.ModelRestrictionMap;

[PermissionSurfaceAreaCheck]
public class SpaceInvitationMustPreventEscalation : SpaceDocumentRestriction<Invitation>
{
    readonly InvitationEscalationChecker escalationChecker;

    public SpaceInvitationMustPreventEscalation(InvitationEscalationChecker escalationChecker)
    {
        this.escalationChecker = escalationChecker;
    }

    /// <summary>
    /// A new filter object is built each time the property is read, sharing the injected checker.
    /// </summary>
    public override IRestrictionFilter<Invitation, ISpacePartitionPrincipal> CanViewFilters => new UserInviteViewRestrictionFilter(escalationChecker);

    public override RestrictionResult CanCreate(Invitation model, ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        => escalationChecker.SpaceScopedInvitationDoesNotEscalate(model, principal, queryExecutor);

    class UserInviteViewRestrictionFilter : ISpacePartitionRestrictionFilter<Invitation>
    {
        private readonly InvitationEscalationChecker escalationChecker;

        public UserInviteViewRestrictionFilter(InvitationEscalationChecker escalationChecker)
        {
            this.escalationChecker = escalationChecker;
        }

        public Expression<Func<Invitation, bool>> CreateExpressionFilterConditionFor(ISpacePartitionPrincipal principal,
            IQueryFactory queryFactory)
        {
            // A query-level filter is only produced for principals whose system view is a system
            // runner; any other principal gets NotSupportedException instead of an expression.
            if (!principal.SwitchToSystemPrincipal().IsSystemRunner().IsAuthorized)
            {
                throw new NotSupportedException("This action is only supported when the principal has RunSystem permission.");
            }

            // Matching all invitations here leaves the real filtering to ShouldInclude, document
            // by document.
            return RestrictionExpressions.MatchAll<Invitation>();
        }

        public RestrictionResult ShouldInclude(Invitation model, ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
            => escalationChecker.SpaceScopedInvitationDoesNotEscalate(model, principal, queryExecutor);
    }
}
