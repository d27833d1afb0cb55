/*
 * Holds a Kubernetes resource's name and optional namespace, plus its group, version and kind,
 * which are stored once in a KubernetesGroupVersionKind that the Group, Version and Kind
 * properties read through.
 */
using System;
using Octopus.Core.Model.Kubernetes;

namespace Octopus.Core.Features.Kubernetes;

#nullable enable
public record KubernetesResourceDetails
{
    public KubernetesResourceDetails(string name, string? @namespace, string? group, string version, string kind)
    {
        // A null or blank name, version or kind throws, while a null group or namespace is
        // allowed, as for core kinds such as a v1 Secret with no group.
        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(version) || string.IsNullOrWhiteSpace(kind))
        {
            throw new Exception("Resource is missing required properties");
        }

        Name = name;
        Namespace = @namespace;
        GroupVersionKind = new KubernetesGroupVersionKind(group, version, kind);
    }

    public string Name { get; init; }
    public string? Namespace { get; init; }
    public string? Group => GroupVersionKind.Group;
    public string Version => GroupVersionKind.Version;
    public string Kind => GroupVersionKind.Kind;
    public KubernetesGroupVersionKind GroupVersionKind { get; init; }

    public void Deconstruct(out string name, out string? @namespace, out string? group, out string version, out string kind)
    {
        name = Name;
        @namespace = Namespace;
        group = Group;
        version = Version;
        kind = Kind;
    }
}
