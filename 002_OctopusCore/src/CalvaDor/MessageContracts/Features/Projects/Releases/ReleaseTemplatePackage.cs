namespace CalvaDor.MessageContracts.Features.Projects.Releases;

/// <summary>
/// One package a release (or runbook snapshot) form offers for choosing: the step and package
/// reference it belongs to, the package and feed after variables are evaluated, the version chosen
/// last release or fixed on the step, and whether it can be resolved without the user's help.
/// </summary>
public class ReleaseTemplatePackage
{
    public string ActionName { get; set; } = default!;
    public string? PackageReferenceName { get; set; }
    public string? VersionSelectedLastRelease { get; set; }
    public string? FixedVersion { get; set; }
    public string PackageId { get; set; } = default!;
    public string FeedId { get; set; } = default!;
    public string? FeedName { get; set; }
    public string? ProjectName { get; set; }
    public bool IsResolvable { get; set; }
}
