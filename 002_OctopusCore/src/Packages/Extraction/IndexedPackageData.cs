/*
 * Carries the metadata extracted from one package file for indexing. Required members must be set
 * in the object initializer, and Description is the only property that can change after
 * construction.
 */
using System;
using Octopus.Versioning;

namespace Octopus.Core.Packages.Extraction
{
    public class IndexedPackageData
    {
        public required string PackageId { get; init; }
        public required IVersion Version { get; init; }
        public string? Description { get; set; }
        public string? ReleaseNotes { get; init; }
        public required DateTimeOffset? Published { get; init; }
        public required string Hash { get; init; }
        public required string Title { get; init; }
        public string? Summary { get; init; }
        public required long Size { get; init; }
        public required string FileExtension { get; init; }
    }
}
