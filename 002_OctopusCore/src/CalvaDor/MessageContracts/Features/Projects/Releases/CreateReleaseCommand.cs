using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.Projects.Releases;

/// <summary>
/// Creates a release of a project. It carries the release's own fields (channel, version, notes,
/// selected packages and Git resources, custom fields, Git reference); with no channel the handler
/// picks a good default.
/// </summary>
[MessageContract]
public class CreateReleaseCommand : ReleaseResource, ICommand<CreateReleaseCommand, CreateReleaseResponse>, ISpaceScoped
{
    protected CreateReleaseCommand()
    {
    }

    public CreateReleaseCommand(SpaceId spaceId, ProjectId projectId, string version)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
        Version = version;
    }

    /// <summary>
    /// When true, package versions that break the channel's version rules are accepted.
    /// </summary>
    [Optional]
    public bool? IgnoreChannelRules { get; set; }
}
