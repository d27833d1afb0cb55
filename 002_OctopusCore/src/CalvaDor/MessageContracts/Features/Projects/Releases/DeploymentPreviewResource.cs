namespace CalvaDor.MessageContracts.Features.Projects.Releases;

/// <summary>
/// The preview of deploying a release to one environment (and tenant): the steps and form of the base,
/// with the releases' changes and the expanded changes template.
/// </summary>
public class DeploymentPreviewResource : DeploymentPreviewBaseResource
{
    public List<ReleaseChangesResource> Changes { get; set; } = new();

    public string? ChangesMarkdown { get; set; }
}
