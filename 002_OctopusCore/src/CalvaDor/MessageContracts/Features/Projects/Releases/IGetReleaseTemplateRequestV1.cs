using CalvaDor.MessageContracts.Features.Projects.Channels;

namespace CalvaDor.MessageContracts.Features.Projects.Releases;

/// <summary>
/// What the database and Git forms of the release template request share: the channel to build
/// the template for (a good default when null) and the release to base it on (none when null).
/// </summary>
public interface IGetReleaseTemplateRequestV1
{
    ChannelId? Channel { get; }

    ReleaseId? ReleaseId { get; }
}
