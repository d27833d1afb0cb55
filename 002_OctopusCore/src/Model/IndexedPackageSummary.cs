/*
 * Holds a package's id, package id and version, each optional.
 */
using Octopus.Versioning;

namespace Octopus.Core.Model;

public class IndexedPackageSummary
{
    public string? Id { get; set; }
    public string? PackageId { get; set; }
    public IVersion? Version { get; set; }
}
