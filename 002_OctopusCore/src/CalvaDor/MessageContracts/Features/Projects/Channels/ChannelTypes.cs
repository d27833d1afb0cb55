namespace CalvaDor.MessageContracts.Features.Projects.Channels;

/// <summary>
/// The kinds of channel, by name: one that follows a lifecycle, or one that deploys to ephemeral
/// environments.
/// </summary>
public static class ChannelTypes
{
    public const string Lifecycle = "Lifecycle";
    public const string EphemeralEnvironment = "EphemeralEnvironment";
}
