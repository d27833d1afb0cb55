/*
 * Holds a Kubernetes resource's API group, version and kind as three settable strings, with no
 * checks on them.
 */
namespace Octopus.Core.Model.Kubernetes;

public class KubernetesGroupVersionKind
{
    public KubernetesGroupVersionKind(string group, string version, string kind)
    {
        Group = group;
        Version = version;
        Kind = kind;
    }

    public string Group { get; set; }

    public string Version { get; set; }

    public string Kind { get; set; }
}
