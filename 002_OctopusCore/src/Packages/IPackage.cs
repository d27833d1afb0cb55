/*
 * Describes one package version with its metadata and file extension. It also exposes methods for
 * release status, size as a long and a computed hash.
 */
using System;
using Octopus.Versioning;

namespace Octopus.Core.Packages;

public interface IPackage
{
    string PackageId { get; }
    IVersion Version { get; }
    string Description { get; }
    DateTimeOffset? Published { get; }
    string Title { get; }
    string Summary { get; }
    string FileExtension { get; }
    bool IsReleaseVersion();
    long GetSize();
    string CalculateHash();
}
