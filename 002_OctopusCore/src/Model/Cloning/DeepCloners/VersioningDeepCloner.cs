using Octopus.Data.Model.Cloning;
using Octopus.Versioning;

namespace Octopus.Core.Model.Cloning.DeepCloners
{
    /// <summary>
    /// Returns the same instance and does not copy it. This only works if IVersion values are never
    /// changed after they are created.
    /// </summary>
    [DefaultDeepCloner]
    class VersioningDeepCloner : IDeepCloner<IVersion>
    {
        // There is no point making 5000 copies of the exact SemanticVersion, SemanticVersion, MavenVersion etc
        // Keeping a single reference to each object will save a lot of memory.
        public static IVersion DeepClone(IVersion input) => input;
    }
}
