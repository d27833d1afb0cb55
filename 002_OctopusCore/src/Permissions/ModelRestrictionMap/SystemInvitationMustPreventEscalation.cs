/*
 * System-partition restriction that blocks creating or showing an invitation that would escalate
 * access. It passes the principal straight to the checker's system-scoped rule, which needs
 * TeamEdit and, for admin teams, AdministerSystem. As in the space variant, view filtering matches
 * all invitations at query level and then runs the escalation check per document in ShouldInclude.
 */
using System;
using System.Linq.Expressions;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.Restrictions;
using Octopus.Core.Security.Permissions;
using Octopus.TinyTypes;

namespace Octopus.Core.Permissions.ModelRestrictionMap;

public class SystemInvitationMustPreventEscalation : SystemDocumentRestriction<Invitation>
{
    readonly InvitationEscalationChecker escalationChecker;

    public SystemInvitationMustPreventEscalation(InvitationEscalationChecker escalationChecker)
    {
        this.escalationChecker = escalationChecker;
    }

    /// <summary>
    /// Each property read builds a fresh filter over the same checker.
    /// </summary>
    public override IRestrictionFilter<Invitation, ISystemPartitionPrincipal> CanViewFilters => new UserInviteViewRestrictionFilter(escalationChecker);

    public override RestrictionResult CanCreate(Invitation model, ISystemPartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        => escalationChecker.SystemScopedInvitationDoesNotEscalate(model, principal);

    class UserInviteViewRestrictionFilter : ISystemPartitionRestrictionFilter<Invitation>
    {
        private readonly InvitationEscalationChecker escalationChecker;

        public UserInviteViewRestrictionFilter(InvitationEscalationChecker escalationChecker)
        {
            this.escalationChecker = escalationChecker;
        }

        public Expression<Func<Invitation, bool>> CreateExpressionFilterConditionFor(ISystemPartitionPrincipal principal, IQueryFactory queryFactory)
        {
            // Only principals with system runner access get a query filter; others cause
            // NotSupportedException.
            if (!principal.HasSystemRunnerAccess().IsAllowed)
            {
                throw new NotSupportedException("This action is only supported when the principal has RunSystem permission.");
            }

            return RestrictionExpressions.MatchAll<Invitation>();
        }

        /// <summary>
        /// The query database is not consulted here, unlike the space variant, because the system
        /// rule does not load teams.
        /// </summary>
        public RestrictionResult ShouldInclude(Invitation model, ISystemPartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
            => escalationChecker.SystemScopedInvitationDoesNotEscalate(model, principal);
    }
}
