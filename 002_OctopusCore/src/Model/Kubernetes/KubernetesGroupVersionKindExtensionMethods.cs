/*
 * Recognises a few Kubernetes resource types by exact, case-sensitive string match on group,
 * version and kind, and returns false for a null argument. An empty group means the core API
 * group, and the role check accepts any version.
 */
namespace Octopus.Core.Model.Kubernetes;

public static class KubernetesGroupVersionKindExtensionMethods
{
    public static bool IsKubernetesV1Secret(this KubernetesGroupVersionKind gvk) =>
        gvk != null && gvk.Group == "" && gvk.Version == "v1" && gvk.Kind == "Secret";

    public static bool IsKubernetesEndpoint(this KubernetesGroupVersionKind gvk) =>
        gvk != null && gvk.Group == "" && gvk.Version == "v1" && gvk.Kind == "Endpoints";

    public static bool IsKubernetesRole(this KubernetesGroupVersionKind gvk) =>
        gvk != null && gvk.Group == "rbac.authorization.k8s.io" && gvk.Kind is "Role" or "ClusterRole";

    public static bool IsKubernetesPod(this KubernetesGroupVersionKind gvk) =>
        gvk != null && gvk.Group == "" && gvk.Version == "v1" && gvk.Kind == "Pod";
}
