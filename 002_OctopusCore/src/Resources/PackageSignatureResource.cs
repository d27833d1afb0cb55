/*
 * Holds a package signature as raw bytes with its base version.
 */
namespace Octopus.Core.Resources
{
    public class PackageSignatureResource
    {
        public byte[] Signature { get; set; }
        public string BaseVersion { get; set; }
    }
}
