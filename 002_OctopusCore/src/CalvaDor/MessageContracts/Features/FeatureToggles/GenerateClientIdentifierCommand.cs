/*
 * Defines the request for a feature toggle client identifier and the reply that carries it back.
 * The command names a space, a project and an environment, and a tenant only when one is wanted.
 * Its ICommand type arguments tie it to GenerateClientIdentifierResponse, whose single string is
 * the identifier.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace CalvaDor.MessageContracts.Features.FeatureToggles;

/// <summary>
/// Makes the client identifier an application uses to evaluate the feature toggles of a project in
/// one environment, optionally for one tenant.
/// </summary>
[MessageContract]
public class GenerateClientIdentifierCommand : ICommand<GenerateClientIdentifierCommand, GenerateClientIdentifierResponse>, ISpaceScoped
{
    protected GenerateClientIdentifierCommand()
    {
    }

    public GenerateClientIdentifierCommand(SpaceId spaceId, ProjectId projectId, DeploymentEnvironmentId environmentId, TenantId? tenantId)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
        EnvironmentId = environmentId;
        TenantId = tenantId;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = default!;

    [Required]
    public ProjectId ProjectId { get; set; } = default!;

    [Required]
    public DeploymentEnvironmentId EnvironmentId { get; set; } = default!;

    /// <summary>
    /// Null means no tenant. It is the only property not marked Required, and the constructor
    /// stores whatever tenant is passed, including null.
    /// </summary>
    [Optional]
    public TenantId? TenantId { get; set; }
}

[MessageContract]
public class GenerateClientIdentifierResponse
{
    public GenerateClientIdentifierResponse(string clientIdentifier)
    {
        ClientIdentifier = clientIdentifier;
    }

    [Required]
    public string ClientIdentifier { get; set; }
}
