/*
 * Where a public key is hosted; Internal 0 and External 1 are pinned explicitly.
 */
namespace Octopus.Core.Model.Signing
{
    public enum PublicKeyHostingLocation
    {
        Internal = 0,
        External = 1
    }
}
