/*
 * Limits viewing and updating a user session to the user who owns it. Both overrides delegate to
 * one shared check, which compares the session's user id with the caller's id converted to a user
 * id. A match is allowed, and any other caller is vetoed with a message specific to the action.
 */
using Octopus.Core.Model.UserSessions;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.Permissions;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap.AccessRestrictions;

public class CanOnlyModifyYourOwnUserSession : SystemDocumentRestriction<UserSession>
{
    public override RestrictionResult CanView(UserSession model, ISystemPartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
    {
        return AllowOnlyMe(model, principal, "You cannot view other users session information.");
    }

    public override RestrictionResult CanUpdate(UserSession model, ISystemPartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
    {
        return AllowOnlyMe(model, principal, "You cannot update other users session information.");
    }

    /// <summary>
    /// Shared by both overrides, so view and update apply the same ownership test and differ only
    /// in the veto message.
    /// </summary>
    static RestrictionResult AllowOnlyMe(UserSession model, ISystemPartitionPrincipal principal, string errorMessage)
    {
        if (model.UserId == principal.Id.ToUserId())
        {
            return RestrictionResult.Allow();
        }

        return RestrictionResult.Veto(errorMessage);
    }
}
