/*
 * Defines the reply to that request, wrapping one ChannelResource, which the empty protected
 * constructor leaves null until it is set.
 */
using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Projects.Channels;

/// <summary>
/// The channel asked for.
/// </summary>
[MessageContract]
public class GetChannelByIdResponseV2
{
    protected GetChannelByIdResponseV2()
    {
    }

    public GetChannelByIdResponseV2(ChannelResource channel)
    {
        Channel = channel;
    }

    [Required]
    public ChannelResource Channel { get; set; } = default!;
}
