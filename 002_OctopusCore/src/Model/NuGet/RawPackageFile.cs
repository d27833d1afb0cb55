using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Model.NuGet;

/// <summary>
/// The file of a package in the built-in repository, as the download permission checks see it: the
/// indexed package's id, space and package id.
/// </summary>
public class RawPackageFile : IId<string>, IMayHaveSpace
{
    public RawPackageFile(IndexedPackage package)
    {
        Id = package.Id;
        SpaceId = package.SpaceId;
        PackageId = package.PackageId;
    }

    public string Id { get; }
    public SpaceId SpaceId { get; }
    public string PackageId { get; }
}
