/*
 * Vetoes an update to a user role when the evaluator finds that the changed role would give
 * permissions beyond those the caller holds. The role goes straight to the evaluator with the
 * caller's own query executor. Any returned permission produces a veto whose message embeds the
 * escalation summary of the results.
 */
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.Permissions;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap.AccessRestrictions;

public class UserRoleChangesMustNotEscalatePermissionsRestriction : SystemDocumentRestriction<UserRole>
{
    readonly IAccessEscalationEvaluator accessEscalationEvaluator;

    public UserRoleChangesMustNotEscalatePermissionsRestriction(
        IAccessEscalationEvaluator accessEscalationEvaluator)
    {
        this.accessEscalationEvaluator = accessEscalationEvaluator;
    }

    public override RestrictionResult CanUpdate(UserRole userRoleThatIsChanging, ISystemPartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
    {
        // Materialised to an array so that the emptiness test and the summary both read one
        // evaluated result.
        var permissionsThatMadeTheUpdateExceedTheClient =
            accessEscalationEvaluator.GetPermissionsThatResultedInEscalation(queryExecutor, principal, userRoleThatIsChanging).ToArray();

        if (!permissionsThatMadeTheUpdateExceedTheClient.Any())
        {
            return RestrictionResult.Allow();
        }

        return RestrictionResult.Veto("The change you made to a UserRole is not allowed " +
                                      permissionsThatMadeTheUpdateExceedTheClient.EscalationSummary() +
                                      " and that would grant access that's higher than the access rights you currently have");
    }
}
