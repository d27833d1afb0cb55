/*
 * Exposes package metadata from an HTTP NuGet search result through the package interfaces,
 * reading every value from the wrapped metadata object. Size and hash are not available from that
 * metadata, so those calls throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NuGet.Protocol.Core.Types;
using Octopus.Versioning;

namespace Octopus.Core.Packages.NuGet;

internal class ExternalHttpNuGetPackage(IPackageSearchMetadata wrapped) : IPackageWithDependencies, IPackageWithReleaseNotes
{
    public string PackageId => wrapped.Identity.Id;
    /// <summary>
    /// Parses the NuGet version's string form into a semantic version each time the property is
    /// read.
    /// </summary>
    public IVersion? Version => VersionFactory.CreateSemanticVersion(wrapped.Identity.Version.ToString()!)!;

    public string? Description => wrapped.Description;
    public DateTimeOffset? Published => wrapped.Published;
    public string? Title => wrapped.Title;
    public string? Summary => wrapped.Summary;
    public string FileExtension => ".nupkg";

    public string? ReleaseNotes => wrapped.ReleaseNotes;
    public bool IsReleaseVersion()
    {
        return !wrapped.Identity.Version.IsPrerelease;
    }

    public long GetSize()
    {
        throw new NotSupportedException("The NuGet v3 API doesn't provide access to the package size.");
    }

    public List<string> GetDependencies()
    {
        // Flattens the dependency groups of every target framework into one list, so a dependency
        // declared for several frameworks appears once per framework.
        return wrapped.DependencySets.SelectMany(ds => ds.Packages).Select(dependency => dependency.ToString()!).ToList();
    }

    public string CalculateHash()
    {
        throw new NotSupportedException("The NuGet v3 API doesn't provide access to the package hash.");
    }
}
