/*
 * Updates container image references in a Helm values file target, with a commit message and a
 * pull request option, and returns a Helm ref update result.
 */
using Octopus.Core.Features.Kubernetes.ArgoCD.Git;
using Octopus.Core.Features.Kubernetes.ArgoCD.Models;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.Helm;

public interface IArgoCDHelmVariablesImageUpdater
{
    Task<HelmRefUpdatedResult> UpdateImages(
        HelmValuesFileImageUpdateTarget target,
        List<ContainerImageReference> imagesToUpdate,
        GitCommitMessage commitMessage,
        bool createPullRequest,
        ITaskLog taskLog,
        CancellationToken ct);
}
