/*
 * Builds an account read model from an account. Scope fields come from the space-specific subtype
 * when there is one, and otherwise fall back to empty collections and tenanted-or-untenanted
 * participation. Variable contribution sits behind a callback, and the presence of OIDC details
 * decides both the OIDC flag and the copied claims dictionary.
 */
using System.Linq;
using Octopus.Core.Model.Accounts;
using Octopus.Core.Model.Accounts.PlatformHub;
using Octopus.Core.Model.Accounts.Spaces;
using Octopus.Core.Model.Tenants;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.Accounts;
using CalvaDor.ExecutionsV2.Model.ExecutionEnvironments;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Variables;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromAccountToAccountReadModel
{
    public static AccountReadModel Map(Account account)
    {
        // This is null for any account that is not a SpaceAccount, and each scope argument below
        // then uses its fallback.
        var spaceAccount = account as SpaceAccount;
        // This is null when the details do not implement the OIDC interface, which gives false for
        // the OIDC flag and an empty claims dictionary.
        var openIdConnectAccountDetails = account.Details as IOpenIdConnectAccountDetails;

        return new AccountReadModel(
            account.Id,
            account.Name,
            account.Slug,
            spaceAccount?.EnvironmentIds ??
            ReadOnlyReferenceCollectionBuilder.CreateGenericCollection<DeploymentEnvironmentId>(),
            spaceAccount?.TenantIds ??
            ReadOnlyReferenceCollectionBuilder.CreateGenericCollection<TenantId>(),
            spaceAccount?.TenantTags ??
            ReadOnlyReferenceCollectionBuilder.CreateStringCollection(),
            spaceAccount?.TenantedDeploymentParticipation ?? TenantedDeploymentMode.TenantedOrUntenanted,
            // Wrap the account's ContributeVariables in an Attempted to defer evaluation until the
            // variables are requested.
            Attempted.FromCallback(() =>
            {
                // Each run of the callback starts from a new, empty collection that the account
                // then fills.
                var variables = new VariableCollection();
                account.ContributeVariables(variables);
                return variables;
            }),
            openIdConnectAccountDetails != null,
            account is PlatformHubAccount,
            openIdConnectAccountDetails?.CustomClaims.ToDictionary(kvp => kvp.Key, kvp => kvp.Value) ?? new()
        );
    }
}
