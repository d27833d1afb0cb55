namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// The project template a project follows as stored: its slug, the version mask it upgrades
/// within and the version it is at.
/// </summary>
public class ProjectTemplateDetailsResource
{
    public ProjectTemplateDetailsResource(ProjectTemplateSlug slug, string versionMask, string version)
    {
        Slug = slug;
        VersionMask = versionMask;
        Version = version;
    }

    public ProjectTemplateSlug Slug { get; set; }

    public string VersionMask { get; set; }

    public string Version { get; set; }
}
