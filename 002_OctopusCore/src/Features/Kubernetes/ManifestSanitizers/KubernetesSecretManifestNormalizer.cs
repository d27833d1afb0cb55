/*
 * Folds a Secret's stringData into data and then deletes stringData, so both ways of writing a
 * Secret end in one shape. Each value is UTF-8 encoded and then Base64 encoded. When stringData is
 * missing or has no entries, the manifest is left as it is. A value that is not a non-null scalar
 * throws before stringData is removed, and entries copied before it stay in data.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Octopus.Core.Model.Kubernetes;
using YamlDotNet.RepresentationModel;

namespace Octopus.Core.Features.Kubernetes.ManifestSanitizers;

public class KubernetesSecretManifestNormalizer : IKubernetesManifestNormalizer
{
    public bool CanNormalize(KubernetesResourceDetails resourceDetails) => resourceDetails.GroupVersionKind.IsKubernetesV1Secret();

    public void Normalize(YamlMappingNode manifest)
    {
        var stringDataNode = manifest.GetChildNodeIfExists<YamlMappingNode>("stringData");

        if (stringDataNode?.Children.Any() != true)
        {
            return;
        }

        // The data node is created only once there is at least one stringData entry to move into
        // it.
        var dataNode = EnsureDataNodeExists(manifest);

        var children = stringDataNode.Children.ToArray();

        foreach (var (keyNode, valueNode) in children)
        {
            if (valueNode is not YamlScalarNode {Value: not null} scalar)
            {
                throw new InvalidOperationException("Kubernetes secret stringData contains invalid values: " +
                                                    keyNode);
            }

            // A key already held in data is overwritten, as stringData takes precedence. For example, the value "abc" is
            // stored as "YWJj".
            dataNode.Children[keyNode] = ToBase64(scalar);
        }

        manifest.Children.Remove("stringData");
    }

    YamlMappingNode EnsureDataNodeExists(YamlMappingNode manifest)
    {
        var data = manifest.GetChildNodeIfExists<YamlMappingNode>("data");

        if (data == null)
        {
            data = new YamlMappingNode();
            manifest.Add("data", data);
        }

        return data;
    }

    string ToBase64(YamlScalarNode valueScalarNode)
    {
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(valueScalarNode.Value!));
    }
}
