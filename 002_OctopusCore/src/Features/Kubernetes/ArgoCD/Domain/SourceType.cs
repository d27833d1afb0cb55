namespace Octopus.Core.Features.Kubernetes.ArgoCD.Domain
{
    // ReSharper disable once UnusedType.Global
    public enum SourceType
    {
        Directory,
        Helm,
        Kustomize
    }
}
