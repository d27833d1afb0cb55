/*
 * Kinds of ArgoCD application source: directory, Helm, Kustomize or plugin.
 */
namespace Octopus.Core.Features.Kubernetes.ArgoCD.MessageContracts;

public enum SourceType
{
    Directory,
    Helm,
    Kustomize,
    Plugin
}
