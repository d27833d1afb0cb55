using Octopus.Core.Features.Kubernetes.ArgoCD.Models;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.Git;

/// <summary>
/// Git operations against a locally cloned Argo CD source repository.
/// </summary>
public interface IArgoCDGitOpsRepository
{
    /// <summary>
    /// Gets a list of YAML file contents from the Argo CD repository's local path. Any files not ending in .yaml or .yml are filtered out.
    /// </summary>
    /// <param name="taskLog"></param>
    /// <param name="ct"></param>
    /// <returns></returns>
    Task<Dictionary<string, string>> ReadYamlFiles(ITaskLog taskLog, CancellationToken ct);

    /// <summary>
    /// Commit changes to git based on a number of variables such as what branch the repository is on, whether we want to create a pull request and how the repository handles credentials
    /// </summary>
    /// <param name="changes"></param>
    /// <param name="commitMessage"></param>
    /// <param name="taskLog"></param>
    /// <param name="ct"></param>
    /// <returns></returns>
    Task<bool> TryCommitChanges(ImageUpdateChanges changes, GitCommitMessage commitMessage, ITaskLog taskLog, CancellationToken ct);

    /// <summary>
    /// The path is relative to the repository's local path.
    /// </summary>
    Task<string> ReadFileContents(string filePath, CancellationToken ct);

    Task<bool> FileExists(string filePath, CancellationToken cancellationToken);
}
