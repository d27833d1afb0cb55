/*
 * Lists four license kinds, from Unlicensed through to a commercial license.
 */
namespace Octopus.Core.Resources
{
    public enum LicenseKind
    {
        Unlicensed,
        Trial,
        CommunityEdition,
        CommercialLicense
    }
}
