using System;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Core.Model.Tenants;

namespace Octopus.Core.Features.Accounts.MessageContracts;

/// <summary>
/// An account as the API shows it: its name and slug, the details of its account type, the
/// environments and tenants it may be used for, and who changed it last. The details are written
/// flat beside the other properties (Serialization/Converters.cs). Collections start empty.
/// </summary>
public class AccountResource : Resource
{
    public SpaceId SpaceId { get; set; } = default!;

    public string Name { get; set; } = default!;

    public string Slug { get; set; } = default!;

    public string? Description { get; set; }

    public AccountDetailsResource Details { get; set; } = default!;

    public ReferenceCollection<DeploymentEnvironmentId> EnvironmentIds { get; set; } = new();

    public TenantedDeploymentMode TenantedDeploymentParticipation { get; set; }

    public ReferenceCollection<TenantId> TenantIds { get; set; } = new();

    public ReferenceCollection TenantTags { get; set; } = new();

    public string? LastModifiedBy { get; set; }

    public DateTimeOffset? LastModifiedOn { get; set; }
}
