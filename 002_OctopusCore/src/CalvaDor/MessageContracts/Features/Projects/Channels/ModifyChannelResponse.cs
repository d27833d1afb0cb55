using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Projects.Channels;

/// <summary>
/// Wraps the channel as it is after the change.
/// </summary>
[MessageContract]
public class ModifyChannelResponse
{
    protected ModifyChannelResponse()
    {
    }

    public ModifyChannelResponse(ChannelResource channel)
    {
        Channel = channel;
    }

    [Required]
    public ChannelResource Channel { get; set; } = null!;
}
