/*
 * Keeps only major and minor with patch 0 and no release tag; for example 3.7.12-beta becomes
 * 3.7.0.
 */
using Octopus.Versioning;

namespace Octopus.Core.Features.Licensing
{
    public static class SemanticVersionExtensionMethods
    {
        public static IVersion ToFeatureVersion(this IVersion input)
        {
            return VersionFactory.CreateSemanticVersion(input.Major, input.Minor, 0, "");
        }
    }
}
