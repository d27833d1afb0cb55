/*
 * Holds a shared claim-name constant so that every user spells the claim identically.
 */
namespace Octopus.Core.Model.FeatureToggles
{
    public static class OctopusJwtClaimNames
    {
        public const string ReleaseVersion = "release_version";
    }
}
