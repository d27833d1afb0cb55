/*
 * Chooses whether a Kubernetes agent never updates, updates, or blocks.
 */
namespace Octopus.Core.Resources
{
    public enum KubernetesAgentUpdateBehavior
    {
        NeverUpdate,
        Update,
        Block
    }
}
