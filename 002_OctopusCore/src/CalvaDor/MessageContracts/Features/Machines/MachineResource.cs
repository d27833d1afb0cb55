using System;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Core.Model.Tenants;

namespace CalvaDor.MessageContracts.Features.Machines;

/// <summary>
/// A deployment target as the API shows it: the machine's shared details, plus the environments,
/// target tags and tenants it is deployed to and who changed it last. Collections start empty.
/// </summary>
public class MachineResource : MachineBasedResource
{
    public ReferenceCollection<DeploymentEnvironmentId> EnvironmentIds { get; set; } = new();

    public ReferenceCollection Roles { get; set; } = new();

    public TenantedDeploymentMode TenantedDeploymentParticipation { get; set; }

    public ReferenceCollection<TenantId> TenantIds { get; set; } = new();

    public ReferenceCollection TenantTags { get; set; } = new();

    public string? LastModifiedBy { get; set; }

    public DateTimeOffset? LastModifiedOn { get; set; }
}
