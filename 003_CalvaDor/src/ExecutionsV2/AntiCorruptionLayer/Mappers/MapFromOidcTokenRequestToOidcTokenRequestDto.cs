using CalvaDor.Orchestration.ServerTasks.Deploy.Accounts;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.AccountContribution;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

/// <summary>
/// Flattens an OIDC token request into its DTO, reading every field but the key from the account
/// context, the reverse of the DTO-to-request mapper.
/// </summary>
public static class MapFromOidcTokenRequestToOidcTokenRequestDto
{
    public static OidcTokenRequestDto Map(OidcTokenRequest oidcTokenRequest)
    {
        // Only the account context's CustomClaims are sent; the reverse mapper feeds that one
        // value into both contexts.
        var accountOidcContext = oidcTokenRequest.AccountOidcContext;

        return new OidcTokenRequestDto(
            oidcTokenRequest.Key,
            accountOidcContext.AccountId,
            accountOidcContext.IsPlatformHubAccount,
            accountOidcContext.SpaceId,
            accountOidcContext.ProjectId,
            accountOidcContext.EnvironmentId,
            accountOidcContext.TenantId,
            accountOidcContext.ExecutionType,
            accountOidcContext.ExecutionSnapshotId,
            accountOidcContext.ExecutionOwnerId,
            accountOidcContext.CustomClaims
        );
    }
}
