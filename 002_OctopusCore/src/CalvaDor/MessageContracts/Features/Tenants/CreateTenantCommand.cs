using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.Tenants;

/// <summary>
/// Creates a tenant in a space, or, when Clone names a tenant, a copy of that tenant (with its
/// tags, project links and variables) under the new name, slug and description.
/// </summary>
[MessageContract]
public class CreateTenantCommand : ICommand<CreateTenantCommand, CreateTenantResponse>, ISpaceScoped
{
    protected CreateTenantCommand()
    {
    }

    public CreateTenantCommand(string name, SpaceId spaceId)
    {
        Name = name;
        SpaceId = spaceId;
    }

    [Required]
    public string Name { get; set; } = null!;

    [Required]
    public SpaceId SpaceId { get; set; } = null!;

    /// <summary>
    /// Left out, the slug is made from the name.
    /// </summary>
    [Optional]
    public string? Slug { get; set; }

    [Optional]
    public string? Description { get; set; }

    [Optional]
    public bool IsDisabled { get; set; }

    /// <summary>
    /// The tenant to copy; left out, a new tenant is made from this command alone.
    /// </summary>
    [Optional]
    public TenantId? Clone { get; set; }

    [Optional]
    public ReadOnlyReferenceCollection TenantTags { get; set; } = new ReadOnlyReferenceCollection();

    [Optional]
    public IReadOnlyDictionary<ProjectId, ReadOnlyReferenceCollection<DeploymentEnvironmentId>> ProjectEnvironments { get; set; } =
        new Dictionary<ProjectId, ReadOnlyReferenceCollection<DeploymentEnvironmentId>>();
}
