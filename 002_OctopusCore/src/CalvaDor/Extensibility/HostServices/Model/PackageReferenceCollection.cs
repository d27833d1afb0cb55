using System.Collections.ObjectModel;
using Octopus.Data;

namespace CalvaDor.Extensibility.HostServices.Model;

/// <summary>
/// The packages an action uses; at most one of them is the primary package (the one with no name).
/// </summary>
public class PackageReferenceCollection : Collection<PackageReference>
{
    public PackageReferenceCollection()
    {
    }

    public PackageReferenceCollection(IEnumerable<PackageReference> packages) : base(packages.ToList())
    {
    }

    public bool HasPrimaryPackage => this.Any(p => p.IsPrimaryPackage);

    /// <summary>
    /// The primary package, or null when the action has none.
    /// </summary>
    public PackageReference? PrimaryPackage => this.FirstOrDefault(p => p.IsPrimaryPackage);

    /// <summary>
    /// Puts <paramref name="packages"/> in place of all the packages held.
    /// </summary>
    public void ReplaceAll(IEnumerable<PackageReference> packages)
    {
        var replacements = packages.ToList();
        Clear();
        foreach (var package in replacements)
            Add(package);
    }

    /// <summary>
    /// The package whose id, or else whose name, is <paramref name="idOrName"/>; a failure when the
    /// action has none. An empty name finds the primary package.
    /// </summary>
    public IResult<PackageReference> TryGetByIdOrName(string idOrName)
    {
        var package = this.FirstOrDefault(p => p.Id == idOrName)
                      ?? this.FirstOrDefault(p => string.Equals(p.Name, idOrName ?? string.Empty, StringComparison.OrdinalIgnoreCase));
        return package is not null
            ? Result<PackageReference>.Success(package)
            : Result<PackageReference>.Failed($"The action has no package with the id or name '{idOrName}'.");
    }
}
