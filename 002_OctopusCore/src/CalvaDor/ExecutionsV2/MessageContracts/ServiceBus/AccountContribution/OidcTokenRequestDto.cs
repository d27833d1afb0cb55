using System.Collections.Generic;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.AccountContribution;

/// <summary>
/// A request for an OIDC token for an account (under a key the result comes back with): the
/// account, whether it belongs to Platform Hub, the execution it is for and the custom claims to
/// put in the token.
/// </summary>
public record OidcTokenRequestDto(
    string Key,
    string AccountId,
    bool IsPlatformHubAccount,
    SpaceId? SpaceId,
    ProjectId? ProjectId,
    DeploymentEnvironmentId? EnvironmentId,
    TenantId? TenantId,
    ExecutionType ExecutionType,
    ExecutionSnapshotId? ExecutionSnapshotId,
    ExecutionOwnerId? ExecutionOwnerId,
    Dictionary<string, string>? CustomClaims);
