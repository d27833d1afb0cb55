/*
 * Keeps major and minor, sets patch to 0 and passes an empty string as the fourth part, e.g. 3.2.7
 * becomes 3.2.0.
 */
using Octopus.Versioning.Semver;
using System;

namespace CalvaDor.Licensing
{
    public static class SemanticVersionExtensions
    {
        public static SemanticVersion ToFeatureVersion(this SemanticVersion input)
        {
            return new SemanticVersion(input.Version.Major, input.Version.Minor, 0, "");
        }
    }
}
