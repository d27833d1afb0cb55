/*
 * Limits every operation on a GitHub app token to the user who owns it. The definition adds only a
 * custom restriction. That restriction sends view, create, update and delete through one check,
 * which compares the token's UserId with the caller and rejects the guest user.
 */
using Octopus.Core.Features.GitHub.MessageContracts;
using Octopus.Core.Model.GitHub;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Security.Restrictions;
using Octopus.Core.Security.Restrictions.ModelRestrictionMap;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap;

public class GitHubAppTokenRestrictionDefinition: SystemDocumentRestrictionDefinition<GitHubAppToken, GitHubAppTokenId>
{
    protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<GitHubAppToken, GitHubAppTokenId> restrictionBuilder)
    {
        return restrictionBuilder
            .AddCustomRestriction<UserIsGitHubAppTokenOwnerAndNotGuest>();
    }
}

public class UserIsGitHubAppTokenOwnerAndNotGuest : SystemDocumentRestriction<GitHubAppToken>
{
    /// <summary>
    /// View goes through the same check as the changes, so a user who is not the owner cannot read
    /// the token either.
    /// </summary>
    public override RestrictionResult CanView(GitHubAppToken model, ISystemPartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
    {
        return IsAllowed(model, principal);
    }
    public override RestrictionResult CanCreate(GitHubAppToken model, ISystemPartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
    {
        return IsAllowed(model, principal);
    }

    public override RestrictionResult CanDelete(GitHubAppToken model, ISystemPartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
    {
        return IsAllowed(model, principal);
    }

    public override RestrictionResult CanUpdate(GitHubAppToken model, ISystemPartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
    {
        return IsAllowed(model, principal);
    }

    
    /// <summary>
    /// The owner check runs first, so a guest who is not the owner gets the owner message. The
    /// guest veto is reached only when the token's UserId is the guest user's id.
    /// </summary>
    static RestrictionResult IsAllowed(GitHubAppToken model, ISystemPartitionPrincipal principal)
    {
        // This is null when the principal has no Id.
        var principalUserId = principal.Id?.ToUserId();
        
        if (!model.UserId.Equals(principalUserId))
            return RestrictionResult.Veto("User is not token owner");
        
        if(User.GuestUserId.Equals(principalUserId))
            return RestrictionResult.Veto("User is guest user");
        
        return RestrictionResult.Allow();
    
    }
}
