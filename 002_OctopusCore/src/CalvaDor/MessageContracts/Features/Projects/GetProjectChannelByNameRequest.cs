/*
 * Asks for a channel by name, with the owning project given by its ProjectName rather than its id,
 * inside a space; the reply is GetProjectChannelByNameResponse.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// Looks up one channel by its name within the project named OwnerName.
/// </summary>
[MessageContract]
public class GetProjectChannelByNameRequest : IRequest<GetProjectChannelByNameRequest, GetProjectChannelByNameResponse>, ISpaceScoped
{
    protected GetProjectChannelByNameRequest()
    {
    }

    public GetProjectChannelByNameRequest(SpaceId spaceId, ProjectName ownerName, ChannelName name)
    {
        SpaceId = spaceId;
        OwnerName = ownerName;
        Name = name;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = null!;

    /// <summary>
    /// The project is named by ProjectName; no project id is carried.
    /// </summary>
    [Required]
    public ProjectName OwnerName { get; set; } = null!;

    /// <summary>
    /// The channel's own name, required alongside the owner's.
    /// </summary>
    [Required]
    public ChannelName Name { get; set; } = null!;
}
