using CalvaDor.MessageContracts.Features.BuildInformation;

namespace CalvaDor.MessageContracts;

/// <summary>
/// One version of a package in a feed as the API returns it: the feed, the package id and version,
/// what the package says about itself, when it was published (null when unknown) and the build
/// information recorded for it, if any.
/// </summary>
public class PackageResource : Resource
{
    public string FeedId { get; set; } = default!;
    public string PackageId { get; set; } = default!;
    public string? Version { get; set; }
    public string? Title { get; set; }
    public string? Summary { get; set; }
    public string? Description { get; set; }
    public string? FileExtension { get; set; }
    public string? ReleaseNotes { get; set; }
    public DateTimeOffset? Published { get; set; }
    public OctopusPackageVersionBuildInformationMappedResource? PackageVersionBuildInformation { get; set; }
}
