namespace CalvaDor.MessageContracts.Features.Projects.Releases;

/// <summary>
/// Changes a release: its channel, version, notes, selected packages and Git resources, and
/// custom fields (left alone when null). Id names the release.
/// </summary>
[MessageContract]
public class ModifyReleaseCommand : ReleaseResource, ICommand<ModifyReleaseCommand, ModifyReleaseResponse>, ISpaceScoped
{
    /// <summary>
    /// When true, package versions that break the channel's version rules are accepted.
    /// </summary>
    [Optional]
    public bool? IgnoreChannelRules { get; set; }
}
