using Octopus.Versioning;

namespace Octopus.Core.Packages;

/// <summary>
/// One package found by a feed search: its id, the name and description to show, and the newest
/// version the feed holds (null when the feed did not say).
/// </summary>
public class PackageDescription
{
    public string PackageId { get; set; } = string.Empty;
    public string? Name { get; set; }
    public string? Description { get; set; }
    public IVersion? LatestVersion { get; set; }
}
