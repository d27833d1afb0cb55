/*
 * Declares checks that decide whether a resource may be used for the tenant named in a
 * deployment's variables. Each check returns a validity flag plus readable reasons. The two
 * default overloads take a space account's or certificate's tenant tags, tenant ids and
 * participation mode and forward them to the main method, so an implementer only writes that one.
 */
using System.Diagnostics.CodeAnalysis;
using Octopus.Core.Model.Accounts.Spaces;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Core.Model.Tenants;

namespace Octopus.Core.Features.Tenants;

public interface ITenantScopingValidator
{
    /// <summary>
    /// Reasons are meant for display; resourceName and resourceID are passed through only so they
    /// can appear in those messages.
    /// </summary>
    Task<(bool IsValid, IReadOnlyList<string> ReasonsForIneligibility)> IsAvailableToTenant(IReadOnlySet<string> tenantTags, IReadOnlySet<TenantId> tenantIds, TenantedDeploymentMode tenantedDeploymentMode, IImmutableVariableDictionary variableDictionary, string resourceName, string resourceID, CancellationToken cancellationToken);
    Task<(bool IsValid, IReadOnlyList<string> ReasonsForIneligibility)> IsAvailableToTenant(SpaceAccount spaceAccount, IImmutableVariableDictionary variableDictionary, string resourceName, string resourceID, CancellationToken cancellationToken) =>
        IsAvailableToTenant(spaceAccount.TenantTags, spaceAccount.TenantIds, spaceAccount.TenantedDeploymentParticipation, variableDictionary, resourceName, resourceID, cancellationToken);
    Task<(bool IsValid, IReadOnlyList<string> ReasonsForIneligibility)> IsAvailableToTenant(Model.Certificate certificate, IImmutableVariableDictionary variableDictionary, string resourceName, string resourceID, CancellationToken cancellationToken) =>
        IsAvailableToTenant(certificate.TenantTags, certificate.TenantIds, certificate.TenantedDeploymentParticipation, variableDictionary, resourceName, resourceID, cancellationToken);
}
