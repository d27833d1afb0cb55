/*
 * Applies one rule to view, create, delete and update of code verifier records. A system runner
 * always passes; any other principal passes only if it owns the record and is not the guest user.
 */
using Octopus.Core.Model.Security.Pkce;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Security.Restrictions;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Security.Pkce;

public class UserIsPkceCodeVerifierOwnerAndNotGuest : SystemDocumentRestriction<PkceCodeVerifier>
{
    public override RestrictionResult CanView(PkceCodeVerifier model, ISystemPartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        => IsAllowed(model, principal);

    public override RestrictionResult CanCreate(PkceCodeVerifier model, ISystemPartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        => IsAllowed(model, principal);

    public override RestrictionResult CanDelete(PkceCodeVerifier model, ISystemPartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        => IsAllowed(model, principal);

    public override RestrictionResult CanUpdate(PkceCodeVerifier model, ISystemPartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        => IsAllowed(model, principal);

    static RestrictionResult IsAllowed(PkceCodeVerifier model, ISystemPartitionPrincipal principal)
    {
        // The system runner is checked first, so it passes without owning the record.
        if (principal.IsSystemRunner().IsAuthorized)
            return RestrictionResult.Allow();

        var principalUserId = principal.Id?.ToUserId();

        if (!model.UserId.Equals(principalUserId))
            return RestrictionResult.Veto("User is not the PKCE code verifier owner");

        // This check comes after the ownership check, so a guest who owns the record is still
        // refused. A guest who does not own it gets the ownership message instead.
        if (User.GuestUserId.Equals(principalUserId))
            return RestrictionResult.Veto("User is guest user");

        return RestrictionResult.Allow();
    }
}
