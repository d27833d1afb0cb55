/*
 * Immutable account data read when adding account variables to a target manifest: environment and
 * tenant scoping, tenant mode, OIDC and Platform Hub flags, and contributed variables.
 */
using System.Collections.Generic;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Core.Model.Tenants;
using Octopus.Variables;

namespace CalvaDor.ExecutionsV2.Model.Accounts;

/// <summary>
/// ContributedVariables is unwrapped with GetOrThrow when it is used, so a failed attempt throws at
/// that point.
/// </summary>
public record AccountReadModel(
    string Id,
    string Name,
    string Slug,
    ReadOnlyReferenceCollection<DeploymentEnvironmentId> EnvironmentIds,
    ReadOnlyReferenceCollection<TenantId> TenantIds,
    ReadOnlyReferenceCollection TenantTags,
    TenantedDeploymentMode TenantedDeploymentMode,
    Attempted<VariableCollection> ContributedVariables,
    bool IsOidc,
    bool IsPlatformHubAccount,
    Dictionary<string, string> OidcCustomClaims);
