/*
 * Converts an OIDC token result DTO into the domain result, copying key, token, warning message
 * and verbose details.
 */
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.AccountContribution;
using CalvaDor.Orchestration.ServerTasks.Deploy.Accounts;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromOidcTokenRequestResultDtoToOidcTokenRequestResult
{
    public static OidcTokenRequestResult Map(OidcTokenRequestResultDto oidcTokenRequestResult)
    {
        // Properties are set by initializer, so any property not listed keeps the domain type's
        // default.
        return new OidcTokenRequestResult()
        {
            Key = oidcTokenRequestResult.Key,
            Token = oidcTokenRequestResult.Token,
            WarningMessage = oidcTokenRequestResult.WarningMessage,
            VerboseDetails = oidcTokenRequestResult.VerboseDetails
        };
    }
}
