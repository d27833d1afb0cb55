using YamlDotNet.RepresentationModel;

namespace Octopus.Core.Features.Kubernetes
{
    public static partial class YamlMappingNodeExtensionMethods
    {
        /// <summary>
        /// Returns the value under the key when it is there and of the asked node type, otherwise
        /// null.
        /// </summary>
        public static TNode? GetChildNodeIfExists<TNode>(this YamlMappingNode node, string key)
        {
            return node.Children.TryGetValue(new YamlScalarNode(key), out var child) && child is TNode typed
                ? typed
                : default;
        }
    }
}
