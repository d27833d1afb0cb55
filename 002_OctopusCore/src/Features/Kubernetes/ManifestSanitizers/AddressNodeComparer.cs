using YamlDotNet.RepresentationModel;

namespace Octopus.Core.Features.Kubernetes.ManifestSanitizers;

// We need to sort the addresses and ports in the endpoints subsets to ensure that the order of the addresses and ports is always the same.
// This is scenario: /api/kubernetes/v2/tasks/{taskId}/status is returned with the addresses and ports always in the same order.
class AddressNodeComparer : IComparer<YamlMappingNode>
{
    /// <summary>
    /// Orders addresses by ip (ordinal), then by targetRef uid. Null nodes sort first, and two
    /// nulls are equal.
    /// </summary>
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

        var xIp = x.GetChildScalarValue("ip");
        var yIp = y.GetChildScalarValue("ip");

        // NOTE: I tried using a 'version sorting algorithm' here, but that did not give a stable sort, changing results of the test suite depending on which directory the tests were executed from (e.g., CalvaDor.Tests vs CalvaDor.Tests/Features)
        var result = string.Compare(xIp, yIp, StringComparison.Ordinal);

        if (result != 0)
        {
            return result;
        }

        var xTargetRef = x.GetChildNodeIfExists<YamlMappingNode>("targetRef");
        var yTargetRef = y.GetChildNodeIfExists<YamlMappingNode>("targetRef");

        // An address without targetRef sorts before one that has it. Two addresses that share an
        // ip and both lack targetRef compare equal.
        if (yTargetRef == null)
        {
            return xTargetRef == null ? 0 : 1;
        }

        if (xTargetRef == null)
        {
            return -1;
        }

        // Ordinal comparison keeps the order independent of culture.
        return string.Compare(xTargetRef.GetChildScalarValue("uid"),
            yTargetRef.GetChildScalarValue("uid"), StringComparison.Ordinal);
    }
}
