/*
 * Response listing ConnectedEnvironments entries, each pairing a tenant id with an array of
 * environment resources.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;

namespace Octopus.Core.Features.Projects.Bff.MessageContracts;

[MessageContract]
public class GetConnectedEnvironmentsForTenantedProjectBffResponse(ConnectedEnvironments[] connectedEnvironments)
{
    [Required]
    public ConnectedEnvironments[] ConnectedEnvironments { get; set; } = connectedEnvironments;
}

/// <summary>
/// TenantId here is a plain string. Record equality compares the Environments array by reference,
/// so equal contents held in separate arrays do not compare equal.
/// </summary>
public record ConnectedEnvironments(string TenantId, EnvironmentResource[] Environments);
