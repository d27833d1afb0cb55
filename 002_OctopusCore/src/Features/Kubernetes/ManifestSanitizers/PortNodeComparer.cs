/*
 * Orders port mappings by comparing the bytes of an MD5 hash of each port's YAML text, which gives
 * a fixed order based only on content.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using YamlDotNet.RepresentationModel;

namespace Octopus.Core.Features.Kubernetes.ManifestSanitizers;

//Compares port nodes by their MD5 hash
class PortNodeComparer : IComparer<YamlMappingNode>
{
    public int Compare(YamlMappingNode? x, YamlMappingNode? y)
    {
        if (x == null)
        {
            return y == null ? 0 : -1;
        }

        if (y == null)
        {
            return 1;
        }

        var hashX = HashPort(x);
        var hashY = HashPort(y);

        // Both hashes are 16 bytes, so indexing hashY is in range. The first differing byte
        // decides the order, and 0 means every byte matched.
        return hashX
            .Select((t, i) => t.CompareTo(hashY[i]))
            .FirstOrDefault(result => result != 0);
    }

    byte[] HashPort(YamlMappingNode port)
    {
        return MD5.HashData(Encoding.UTF8.GetBytes(port.ToString()));
    }
}
