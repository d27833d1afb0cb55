using System.Collections.Generic;

namespace CalvaDor.MessageContracts.Features.Projects.Releases;

/// <summary>
/// The pre-filled form for a new release of a deployment process: the next version to offer (or the
/// package step and reference whose version the release takes), the version of the channel's last
/// release, and the packages and Git resources to choose.
/// </summary>
public class ReleaseTemplateResource : Resource
{
    public string DeploymentProcessId { get; set; } = default!;
    public string? LastReleaseVersion { get; set; }
    public string? NextVersionIncrement { get; set; }
    public string? VersioningPackageStepName { get; set; }
    public string? VersioningPackageReferenceName { get; set; }
    public List<ReleaseTemplatePackage> Packages { get; set; } = new();
    public List<ReleaseTemplateGitResource> GitResources { get; set; } = new();
}
