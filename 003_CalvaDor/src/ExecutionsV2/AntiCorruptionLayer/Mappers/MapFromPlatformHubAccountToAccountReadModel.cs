/*
 * Converts a platform hub account into the read model used by executions. It first wraps the
 * account as a space account in the "system" space, then copies that account's identity,
 * environment and tenant scoping, and OIDC details into an AccountReadModel. Variable contribution
 * is wrapped in Attempted.FromCallback. AddAccountVariablesToManifest unwraps it with GetOrThrow.
 */
using System.Collections.Generic;
using Octopus.Core.Model.Accounts.PlatformHub;
using Octopus.Core.Model.Accounts.Spaces;
using CalvaDor.MessageContracts.Features.Accounts;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.Accounts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;
using CalvaDor.MessageContracts.Extensions;
using Octopus.Core.Extensions;
using Octopus.Variables;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromPlatformHubAccountToAccountReadModel
{
    public static AccountReadModel Map(PlatformHubAccount platformHubAccount)
    {
        // A platform hub account belongs to no space: it is read as a space account in the "system" space.
        var account = new SpaceAccount("system".ToSpaceId(), platformHubAccount.Id.ToAccountId(), platformHubAccount.Name, platformHubAccount.Slug, platformHubAccount.Details);
        // Null when the details don't implement IOpenIdConnectAccountDetails. Both isOidc and the
        // custom claims below depend on this one cast.
        var oidcAccountDetails = account.Details as IOpenIdConnectAccountDetails;

        var id = account.Id;
        var name = account.Name;
        var slug = account.Slug;
        var environmentIds = account.EnvironmentIds;
        var tenantIds = account.TenantIds;
        var tenantTags = account.TenantTags;
        var tenantedDeploymentMode = account.TenantedDeploymentParticipation;

        var contributedVariables = Attempted.FromCallback(() =>
        {
            var variables = new VariableCollection();
            account.ContributeVariables(variables);
            return variables;
        });
        var isOidc = oidcAccountDetails is not null;
        // Every platform hub account mapped here is marked as a task execution account, whatever
        // its details are.
        var isTaskExecutionAccount = true;
        // Claims are copied into a new dictionary. Non-OIDC accounts get an empty dictionary
        // rather than null.
        var oidcCustomClaims = oidcAccountDetails?.CustomClaims.ToDictionary(kvp => kvp.Key, kvp => kvp.Value) ?? new Dictionary<string, string>();

        return new AccountReadModel(id, name, slug, environmentIds, tenantIds, tenantTags, tenantedDeploymentMode, contributedVariables, isOidc, isTaskExecutionAccount, oidcCustomClaims);
    }
}
