/*
 * Command to update a parent environment in a space, answered with
 * ModifyParentEnvironmentResponse. The constructor sets the space id, environment id and name, and
 * every other member is Optional.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Environments.MessageContracts;

[MessageContract]
public class ModifyParentEnvironmentCommand : ICommand<ModifyParentEnvironmentCommand, ModifyParentEnvironmentResponse>,
    ISpaceScoped
{
    protected ModifyParentEnvironmentCommand()
    {
    }
    
    public ModifyParentEnvironmentCommand(SpaceId spaceId, DeploymentEnvironmentId environmentId, string name)
    {
        SpaceId = spaceId;
        EnvironmentId = environmentId;
        Name = name;
    }

    [Required]
    public SpaceId SpaceId { get; set; }

    [Required]
    public DeploymentEnvironmentId EnvironmentId { get; set; }

    [Required]
    public string Name { get; set; }

    [Optional]
    public string? Slug { get; set; }

    [Optional]
    public string? Description { get; set; }

    /// <summary>
    /// SortOrder is nullable here, unlike the int in ModifyEnvironmentCommand, so an omitted value
    /// is null rather than 0.
    /// </summary>
    [Optional]
    public int? SortOrder { get; set; }

    [Optional]
    public bool UseGuidedFailure { get; set; }

    /// <summary>
    /// Marked Optional but given no initializer, so it is null when not sent.
    /// </summary>
    [Optional]
    public AutomaticDeprovisioningRuleResource AutomaticDeprovisioningRule { get; set; }
}
