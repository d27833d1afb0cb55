namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// The project template a project follows: its slug, the version mask it upgrades within, the
/// version that mask resolves to now, and whether the template is shared.
/// </summary>
public class ResolvedProjectTemplateDetailsResource
{
    public ResolvedProjectTemplateDetailsResource(ProjectTemplateSlug slug, string versionMask, string version)
    {
        Slug = slug;
        VersionMask = versionMask;
        Version = version;
    }

    public ProjectTemplateSlug Slug { get; set; }

    public string VersionMask { get; set; }

    public string Version { get; set; }

    public bool IsShared { get; set; }
}
