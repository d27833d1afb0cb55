/*
 * Puts an Endpoints manifest into a fixed form so endpoints with the same content give identical
 * YAML whatever order their lists came in. Normalize walks each subset, fills a missing or empty
 * port protocol with TCP, and rebuilds the subset with its address, not-ready address and port
 * lists sorted. It then orders the rebuilt subsets by a hash of their text and swaps them into the
 * root. Any exception is logged as a warning rather than thrown, and the subsets entry is then
 * left unreplaced, though protocol changes already made in place remain.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Octopus.Core.Model.Kubernetes;
using Octopus.CoreUtilities.Extensions;
using Serilog;
using YamlDotNet.RepresentationModel;

namespace Octopus.Core.Features.Kubernetes.ManifestSanitizers;

public class KubernetesEndpointsManifestNormalizer(ILogger logger) : IKubernetesManifestNormalizer
{
    public bool CanNormalize(KubernetesResourceDetails resourceDetails)
    {
        return resourceDetails.GroupVersionKind.IsKubernetesEndpoint();
    }

    public void Normalize(YamlMappingNode manifestRootNode)
    {
        try
        {
            var subsets = manifestRootNode.GetChildNode<YamlSequenceNode>("subsets");
            var sortedSubsets = new YamlSequenceNode();

            // Each item is cast to a mapping, so a subset of any other node type throws here and
            // ends in the warning below.
            foreach (YamlMappingNode subset in subsets)
            {
                // Filling the protocol before sorting means a port written without a protocol
                // hashes and sorts the same as one written with TCP.
                ForceEmptyProtocolToTcp(subset);
                sortedSubsets.Add(SortInternalLists(subset));
            }

            // Subsets are ordered only after their inner lists are sorted, so the text that gets
            // hashed is already in canonical form.
            var sortedSubsetsBySubsetHash = SortSubsets(sortedSubsets);

            manifestRootNode.Children["subsets"] = sortedSubsetsBySubsetHash;
        }
        catch (Exception e)
        {
            // If anything fails here, we don't want the whole task to fail
            logger.Warning(e, "Failed to normalize the endpoints manifest.");
        }
    }

    /// <summary>
    /// Changes the port nodes in place: an absent protocol key is added as TCP, and a present but
    /// null or empty value is overwritten with TCP.
    /// </summary>
    public void ForceEmptyProtocolToTcp(YamlMappingNode subsetNode)
    {
        var ports = subsetNode.GetChildNodeIfExists<YamlSequenceNode>("ports") ?? [];

        foreach (YamlMappingNode port in ports)
        {
            var existingProtocol = port.GetChildNodeIfExists<YamlScalarNode>("protocol");

            if (existingProtocol == null)
            {
                port.Add("protocol", "TCP");
            }
            else if (existingProtocol.Value.IsNullOrEmpty())
            {
                existingProtocol.Value = "TCP";
            }
        }
    }

    /// <summary>
    /// Only the three lists are copied into the new node, in the fixed order addresses,
    /// notReadyAddresses, ports; other keys of the subset are not carried over, and a missing list
    /// becomes an empty sequence.
    /// </summary>
    public YamlMappingNode SortInternalLists(YamlMappingNode subsetNode)
    {
        var sortedAddresses = SortSequence(subsetNode, "addresses", new AddressNodeComparer());
        var sortedNotReadyAddresses = SortSequence(subsetNode, "notReadyAddresses", new AddressNodeComparer());
        var sortedPorts = SortSequence(subsetNode, "ports", new PortNodeComparer());

        var sortedSubsetNode = new YamlMappingNode
        {
            Style = subsetNode.Style
        };

        sortedSubsetNode.Children.Add("addresses", new YamlSequenceNode(sortedAddresses));
        sortedSubsetNode.Children.Add("notReadyAddresses", new YamlSequenceNode(sortedNotReadyAddresses));
        sortedSubsetNode.Children.Add("ports", new YamlSequenceNode(sortedPorts));

        return sortedSubsetNode;
    }

    IEnumerable<YamlMappingNode> SortSequence(YamlMappingNode subsetNode, string sequenceName, IComparer<YamlMappingNode> comparer)
    {
        // Items that are not mappings are dropped. OrderBy is stable, so items the comparer calls
        // equal keep their input order.
        return (subsetNode.GetChildNodeIfExists<YamlSequenceNode>(sequenceName) ?? [])
            .Select(node => node as YamlMappingNode)
            .Where(node => node != null)
            .Select(node => node!)
            .OrderBy(node => node, comparer);
    }

    YamlSequenceNode SortSubsets(YamlSequenceNode subsets)
    {
        // Keys each subset by the Base64 text of the MD5 hash of its YAML text, so order depends
        // only on content. Identical subsets tie and stay in input order.
        return new YamlSequenceNode(subsets.Children.OrderBy(node => Convert.ToBase64String(MD5.HashData(Encoding.UTF8.GetBytes(node.ToString())))));
    }
}
