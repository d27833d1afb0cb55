/*
 * Decides whether saving a single ScopedUserRole would widen the saving user's access. It hands
 * the role to the escalation evaluator as a one-item list. An empty result becomes Allow, and any
 * escalation becomes a Veto whose message embeds a summary of what was escalated.
 */
using System.Linq;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.Permissions;
using Octopus.CoreUtilities.Extensions;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap.AccessRestrictions
{
    public class ScopedUserRoleSurfaceAreaChecker
    {
        private readonly IAccessEscalationEvaluator accessEscalationEvaluator;

        public ScopedUserRoleSurfaceAreaChecker(
            IAccessEscalationEvaluator accessEscalationEvaluator)
        {
            this.accessEscalationEvaluator = accessEscalationEvaluator;
        }

        public RestrictionResult HasSurfaceAreaNotIncreased(ScopedUserRole scopedUserRoleBeingModified, ISystemPartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            // ToArray evaluates the evaluator's lazy sequence once, so the emptiness test and the
            // summary in the veto message see the same results.
            var permissionsThatResultedInEscalation = accessEscalationEvaluator.GetPermissionsThatResultedInEscalation(queryExecutor, principal, new[] {scopedUserRoleBeingModified}.ToList()).ToArray();

            if (!permissionsThatResultedInEscalation.Any())
            {
                return RestrictionResult.Allow();
            }
            
            return RestrictionResult.Veto("The change you made to a ScopedUserRole is not allowed as it would " + permissionsThatResultedInEscalation.EscalationSummary() + " and that would grant access that's higher than the access rights you currently have");
        }
    }
}
