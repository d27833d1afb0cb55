/*
 * Rebuilds an OIDC token request from its flat DTO. It first builds an execution context from the
 * space, project, environment, tenant and execution fields, then wraps it with the account details
 * in an account context, which is paired with the request key.
 */
using System.Collections.Generic;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.AccountContribution;
using CalvaDor.Orchestration.ServerTasks.Deploy.Accounts;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromOidcTokenRequestDtoToOidcTokenRequest
{
    public static OidcTokenRequest Map(OidcTokenRequestDto oidcTokenRequestDto)
    {
        // A null CustomClaims becomes a new empty dictionary, so the context never holds null
        // claims.
        var executionOidcContext = new ExecutionOidcContext(
            oidcTokenRequestDto.SpaceId,
            oidcTokenRequestDto.ProjectId,
            oidcTokenRequestDto.EnvironmentId,
            oidcTokenRequestDto.TenantId,
            oidcTokenRequestDto.ExecutionType,
            oidcTokenRequestDto.ExecutionSnapshotId,
            oidcTokenRequestDto.ExecutionOwnerId,
            oidcTokenRequestDto.CustomClaims ?? new Dictionary<string, string>());

        // With null claims each context gets its own empty dictionary; with non-null claims both
        // share the DTO's same dictionary instance.
        var accountOidcContext = new AccountOidcContext(
            oidcTokenRequestDto.AccountId,
            oidcTokenRequestDto.IsPlatformHubAccount,
            executionOidcContext,
            oidcTokenRequestDto.CustomClaims ?? new Dictionary<string, string>());

        return new OidcTokenRequest(
            oidcTokenRequestDto.Key,
            accountOidcContext
        );
    }
}
