/*
 * Builds commit message text and descriptions for a set of updated container images.
 */
namespace Octopus.Core.Features.Kubernetes.ArgoCD.Git;

public interface ICommitMessageGenerator
{
    string GenerateForImageUpdates(GitCommitMessage commitMessage, HashSet<string> updatedImages);

    string GenerateDescription(HashSet<string> updatedImages, string userDescription);
}
