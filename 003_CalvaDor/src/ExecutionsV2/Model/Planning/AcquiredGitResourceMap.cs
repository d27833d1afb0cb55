/*
 * Specializes the acquired-artifact map for Git resources by passing the Git resource artifact
 * type to its base constructor.
 */
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;

namespace CalvaDor.ExecutionsV2.Model.Planning;

[GenerateIDeepCloneable]
[GenerateIEquatable]
public partial class AcquiredGitResourceMap : AcquiredArtifactMap
{
    public AcquiredGitResourceMap() : base(ArtifactType.GitResource)
    {
    }
}
