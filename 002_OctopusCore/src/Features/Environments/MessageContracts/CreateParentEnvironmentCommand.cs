/*
 * Carries the data for creating a parent environment in a space, answered by
 * CreateParentEnvironmentResponse with the new id. It shares the name, slug, description and
 * guided-failure fields with CreateEnvironmentCommand, but has no sort order, extension settings
 * or tags, and adds an optional deprovisioning rule.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Environments.MessageContracts;

[MessageContract]
public class CreateParentEnvironmentCommand : ICommand<CreateParentEnvironmentCommand, CreateParentEnvironmentResponse>, ISpaceScoped
{
    protected CreateParentEnvironmentCommand()
    {
    }

    public CreateParentEnvironmentCommand(SpaceId spaceId, string name)
    {
        SpaceId = spaceId;
        Name = name;
    }

    [Required]
    public SpaceId SpaceId { get; set; }

    [Required]
    [PathSegment]
    [MaxLength(50, ErrorMessage = $"{{0}} must be less than {{1}} characters.")]
    public string Name { get; set; }

    [Optional]
    [Slug]
    public string Slug { get; set; }

    [Optional]
    public string Description { get; set; }

    [Optional]
    public bool UseGuidedFailure { get; set; } = false;

    /// <summary>
    /// Nullable; leaving it null sends no rule.
    /// </summary>
    [Optional]
    public AutomaticDeprovisioningRuleResource? AutomaticDeprovisioningRule { get; set; }
}
