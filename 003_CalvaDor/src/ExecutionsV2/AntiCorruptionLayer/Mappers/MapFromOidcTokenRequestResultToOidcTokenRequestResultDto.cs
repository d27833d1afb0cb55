/*
 * Converts a domain OIDC token result into its DTO, copying key, token and warning message.
 */
using System.Linq;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.AccountContribution;
using CalvaDor.Orchestration.ServerTasks.Deploy.Accounts;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromOidcTokenRequestResultToOidcTokenRequestResultDto
{
    public static OidcTokenRequestResultDto Map(OidcTokenRequestResult oidcTokenRequestResult)
    {
        // The verbose details are copied into a new array, so later changes to the domain
        // collection do not reach the DTO.
        return new OidcTokenRequestResultDto(
            oidcTokenRequestResult.Key,
            oidcTokenRequestResult.Token,
            oidcTokenRequestResult.WarningMessage,
            oidcTokenRequestResult.VerboseDetails.ToArray()
        );
    }
}
