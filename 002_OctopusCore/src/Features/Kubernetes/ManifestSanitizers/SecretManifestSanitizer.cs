/*
 * Applies a caller-supplied transformation to each non-null scalar value under data in a v1 Secret
 * manifest. Manifests of any other kind are left untouched.
 */
using Octopus.Core.Model.Kubernetes;
using YamlDotNet.RepresentationModel;

namespace Octopus.Core.Features.Kubernetes.ManifestSanitizers
{
    public static class SecretManifestSanitizer
    {
        public static void SanitizeData(KubernetesGroupVersionKind kubernetesGroupVersionKind, 
            YamlMappingNode rootNode, 
            Func<string, string> valueSanitizer)
        {
            if (!kubernetesGroupVersionKind.IsKubernetesV1Secret())
                return;
            // Values under stringData are never visited by this method, so their presence is
            // treated as a broken precondition; callers must merge them into data first.
            if (rootNode.GetChildNodeIfExists<YamlMappingNode>("stringData") != null)
                throw new InvalidOperationException("Expected Secret manifest to have already normalized `stringData` property.");

            var data = rootNode.GetChildNodeIfExists<YamlMappingNode>("data");

            if (data == null)
                return;

            foreach (var (_, value) in data)
            {
                // Keys are ignored, and nested mappings, sequences and null scalars are left
                // exactly as they are.
                if (value is YamlScalarNode { Value: not null } scalarNode)
                    scalarNode.Value = valueSanitizer(scalarNode.Value);
            }
        }
    }
}
