/*
 * Systems known to the signing model: feature toggles, support links and an AI proxy.
 */
namespace Octopus.Core.Model.Signing
{
    public enum RegisteredSystem
    {
        FeatureToggles,
        SupportLinks,
        AIProxy,
    }
}
