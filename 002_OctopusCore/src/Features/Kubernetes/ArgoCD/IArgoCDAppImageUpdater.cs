/*
 * Updates container images for an Argo CD application target, with a commit message and a pull
 * request option, and returns a YAML image update result.
 */
using Octopus.Core.Features.Kubernetes.ArgoCD.Git;
using Octopus.Core.Features.Kubernetes.ArgoCD.Models;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace Octopus.Core.Features.Kubernetes.ArgoCD;

public interface IArgoCDAppImageUpdater
{
    Task<YamlImageUpdateResult> UpdateImages(ArgoCDImageUpdateTarget toUpdate, List<ContainerImageReference> imagesToUpdate, GitCommitMessage commitMessage, bool createPullRequest, ITaskLog taskLog, CancellationToken cancellationToken);
}
