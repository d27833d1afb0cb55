/*
 * Extension helpers that read child nodes of a YamlDotNet mapping node while parsing manifests.
 * The strict forms throw ManifestParserException naming the key, and the lenient form returns
 * null.
 */
using YamlDotNet.RepresentationModel;

namespace Octopus.Core.Features.Kubernetes
{
    public static partial class YamlMappingNodeExtensionMethods
    {
        public static TNode GetChildNode<TNode>(this YamlMappingNode node, string key)
        {
            var result = node.GetChildNodeIfExists<TNode>(key);
            return result is not null
                ? result
                : throw new ManifestParserException($"Could not parse manifest, the '{key}' property is missing");
        }

        /// <summary>
        /// Throws through GetChildNode when the key is missing, and separately when the key is
        /// present but its scalar value is null.
        /// </summary>
        public static string GetChildScalarValue(this YamlMappingNode node, string key)
        {
            return node.GetChildNode<YamlScalarNode>(key).Value ??
                   throw new ManifestParserException($"Could not parse manifest, the '{key}' property value is null");
        }

        public static string? TryGetChildScalarValueIfExists(this YamlMappingNode node, string key)
        {
            return node.GetChildNodeIfExists<YamlScalarNode>(key)?.Value;
        }
    }
}
