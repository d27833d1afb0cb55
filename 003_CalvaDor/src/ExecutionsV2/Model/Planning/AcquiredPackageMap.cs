/*
 * Specializes the acquired-artifact map for packages by passing the package artifact type to its
 * base constructor.
 */
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;

namespace CalvaDor.ExecutionsV2.Model.Planning;

[GenerateIDeepCloneable]
[GenerateIEquatable]
public partial class AcquiredPackageMap : AcquiredArtifactMap
{
    public AcquiredPackageMap() : base(ArtifactType.Package)
    {
    }
}
