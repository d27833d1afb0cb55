using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Projects.Channels;

/// <summary>
/// Wraps the channel as it was stored.
/// </summary>
[MessageContract]
public class CreateChannelResponse
{
    protected CreateChannelResponse()
    {
    }

    public CreateChannelResponse(ChannelResource channel)
    {
        Channel = channel;
    }

    [Required]
    public ChannelResource Channel { get; set; } = null!;
}
