namespace Octopus.Core.Features.Kubernetes.ArgoCD.Models;

/// <summary>
/// Where an Argo CD application's images are updated: the Git repository of its source, the
/// revision (branch) it tracks and the path of its files within the repository.
/// </summary>
public record ArgoCDImageUpdateTarget(Uri RepoUrl, string TargetRevision, string Path);
