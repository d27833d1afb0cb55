/*
 * Blocks delete when the target user's id equals the caller's id converted to a user id, and
 * allows deleting any other user.
 */
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.Permissions;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap.AccessRestrictions;

public class CannotDeleteYourselfRestriction : SystemDocumentRestriction<User>
{
    public override RestrictionResult CanDelete(User model, ISystemPartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
    {
        if (model.Id == principal.Id.ToUserId())
        {
            return RestrictionResult.Veto("You cannot delete your own account. You will need to ask an Octopus Administrator to delete your account.");
        }

        return RestrictionResult.Allow();
    }
}
