/*
 * Deletes a Role manifest's rules entry when it holds no rules, so an empty rules list and an
 * absent key end up the same.
 */
using System.Linq;
using Octopus.Core.Model.Kubernetes;
using Octopus.CoreUtilities.Extensions;
using Serilog;
using YamlDotNet.RepresentationModel;

namespace Octopus.Core.Features.Kubernetes.ManifestSanitizers;

public class KubernetesRolesManifestNormalizer(ILogger logger) : IKubernetesManifestNormalizer
{
    public bool CanNormalize(KubernetesResourceDetails resourceDetails)
    {
        return resourceDetails.GroupVersionKind.IsKubernetesRole();
    }

    public void Normalize(YamlMappingNode manifestRootNode)
    {
        if (manifestRootNode.Children.TryGetValue("rules", out var ruleNode) &&
            NodeHasNoChildren(ruleNode))
        {
            manifestRootNode.Children.Remove("rules");
        }
    }

    bool NodeHasNoChildren(YamlNode node)
    {
        // A sequence with no items counts as empty, and so does any node that is not a sequence,
        // such as a scalar or a mapping; either way rules is removed.
        return node is not YamlSequenceNode { Children: { } children } || !children.Any();
    }
}
