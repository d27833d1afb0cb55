/*
 * Light summary of one project: name, slug, group, disabled flag and links, filled by a single
 * constructor; Description is the only optional value and is set afterwards.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// A project's name, slug, group and links, without its settings.
/// </summary>
[MessageContract]
public class ProjectSummaryResponse
{
    protected ProjectSummaryResponse()
    {
    }

    public ProjectSummaryResponse(SpaceId spaceId, string name, ProjectId id, string slug, bool isDisabled, string projectGroupId, LinkCollection links)
    {
        SpaceId = spaceId;
        Name = name;
        Id = id;
        Slug = slug;
        IsDisabled = isDisabled;
        ProjectGroupId = projectGroupId;
        Links = links;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = null!;

    [Required]
    public string Name { get; set; } = null!;

    [Required]
    public ProjectId Id { get; set; } = null!;

    [Required]
    public string Slug { get; set; } = null!;

    /// <summary>
    /// A bool always has a value, so this is false unless the constructor sets it.
    /// </summary>
    [Required]
    public bool IsDisabled { get; set; }

    /// <summary>
    /// A plain string group id, while the project itself uses a typed ProjectId.
    /// </summary>
    [Required]
    public string ProjectGroupId { get; set; } = null!;

    [Optional]
    public string? Description { get; set; }

    [Required]
    public LinkCollection Links { get; set; } = null!;
}
