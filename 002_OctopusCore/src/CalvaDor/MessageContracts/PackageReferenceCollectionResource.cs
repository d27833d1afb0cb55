using System.Collections.Generic;
using System.Linq;

namespace CalvaDor.MessageContracts;

/// <summary>
/// The packages an action uses, as the API carries them; at most one of them is the primary
/// package (the one with no name).
/// </summary>
public class PackageReferenceCollectionResource : List<PackageReferenceResource>
{
    public PackageReferenceCollectionResource()
    {
    }

    public PackageReferenceCollectionResource(IEnumerable<PackageReferenceResource> packages) : base(packages)
    {
    }

    public bool HasPrimaryPackage => this.Any(p => p.IsPrimaryPackage);

    /// <summary>
    /// The primary package, or null when the action has none.
    /// </summary>
    public PackageReferenceResource? PrimaryPackage => this.FirstOrDefault(p => p.IsPrimaryPackage);
}
