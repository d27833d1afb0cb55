/*
 * Wraps the channel found by GetProjectChannelByNameRequest as one required ChannelResource.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Projects.Channels;

namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// Wraps the channel that was found.
/// </summary>
[MessageContract]
public class GetProjectChannelByNameResponse
{
    protected GetProjectChannelByNameResponse()
    {
    }

    public GetProjectChannelByNameResponse(ChannelResource resource)
    {
        Resource = resource;
    }

    /// <summary>
    /// Null until set; [Required] flags a reply built without it.
    /// </summary>
    [Required]
    public ChannelResource Resource { get; set; } = null!;
}
