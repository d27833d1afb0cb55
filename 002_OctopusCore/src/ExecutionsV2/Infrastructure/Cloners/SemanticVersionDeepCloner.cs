/*
 * Serves as the default deep cloner for SemanticVersion by returning the same instance, so the
 * clone and its source share one object.
 */
using Octopus.Data.Model.Cloning;
using Octopus.Versioning.Semver;

namespace Octopus.Core.ExecutionsV2.Infrastructure.Cloners;

[DefaultDeepCloner]
internal class SemanticVersionDeepCloner : IDeepCloner<SemanticVersion>
{
    public static SemanticVersion DeepClone(SemanticVersion input)
    {
        return input;
    }
}
