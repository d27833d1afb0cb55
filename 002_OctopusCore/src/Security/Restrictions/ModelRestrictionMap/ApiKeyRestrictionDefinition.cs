/*
 * Decides who may work with API keys, which live in the system partition. A principal passes if it
 * is the system runner, or if it owns the key, or if it both holds the conventional user
 * permissions and passes the check that it is more privileged than the key's owner. UserIsKeyOwner
 * handles the ownership branch by comparing the key's UserId with the principal's id.
 */
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap;

public class ApiKeyRestrictionDefinition : SystemDocumentRestrictionDefinition<ApiKey, string>
{
    protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<ApiKey, string> restrictionBuilder)
    {
        // Composition wraps from left to right: ((SystemRunnerOnly or UserIsKeyOwner) or
        // (conventional and UserIsMorePrivilegedThanKeyOwner)). The nested Or lambda keeps the And
        // inside its own branch.
        return restrictionBuilder.AddCustomRestriction<SystemRunnerOnlyRestriction<ApiKey>>().Or()
            .AddCustomRestriction<UserIsKeyOwner>().Or(orBuilder => orBuilder.AddConventionalRestriction(conventions => conventions
                        .View(Permission.UserView).OnlySystemCanEdit()
                        .Create(Permission.UserEdit)
                        .Delete(Permission.UserEdit))
                .And()
                .AddCustomRestriction<UserIsMorePrivilegedThanKeyOwner>());
    }
}

public class UserIsKeyOwner : SystemDocumentRestriction<ApiKey>
{
    public override RestrictionResult CanView(ApiKey model, ISystemPartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
    {
        return IsKeyOwner(model, principal);
    }

    public override RestrictionResult CanCreate(ApiKey model, ISystemPartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
    {
        return IsKeyOwner(model, principal);
    }

    public override RestrictionResult CanDelete(ApiKey model, ISystemPartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
    {
        return IsKeyOwner(model, principal);
    }

    public override RestrictionResult CanUpdate(ApiKey model, ISystemPartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
    {
        // Owners cannot update their own key here; only system runner access passes.
        return principal.HasSystemRunnerAccess();
    }

    static RestrictionResult IsKeyOwner(ApiKey model, ISystemPartitionPrincipal principal)
    {
        return model.UserId.Equals(principal.Id?.ToUserId()) ? RestrictionResult.Allow() : RestrictionResult.Veto("User is not key owner");
    }
}
