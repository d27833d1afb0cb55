/*
 * Creates an Argo CD GitOps repository for an image update target, optionally set up to open pull
 * requests.
 */
using Octopus.Core.Features.Kubernetes.ArgoCD.Models;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.Git;

public interface IGitOpsRepositoryFactory
{
    Task<IArgoCDGitOpsRepository> Create(ArgoCDImageUpdateTarget target, ITaskLog log, bool createPullRequest, CancellationToken cancellationToken);
}
