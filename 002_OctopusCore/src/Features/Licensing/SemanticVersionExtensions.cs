using Octopus.Versioning;

namespace Octopus.Core.Features.Licensing
{
    public static class SemanticVersionExtensions
    {
        // License features are granted per minor version so clear out any patch/build versions
        // e.g. "2018.2.1" will match a feature requiring version "2018.2.0"
        public static IVersion ToFeatureVersion(this IVersion input)
        {
            return VersionFactory.CreateSemanticVersion(input.Major, input.Minor, 0, "");
        }
    }
}
