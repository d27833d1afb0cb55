/*
 * Links an action name to a Git reference and a repository URL. An empty reference name marks the
 * primary reference.
 */
using Octopus.Core.VersionControlSystemStorage;
using Octopus.Data.Model.Cloning;

namespace Octopus.Core.Model.Projects;
public class GitResourceStepReference(
    string actionName,
    GitReference gitReference,
    string repositoryUrl,
    string gitResourceReferenceName = "") : IDeepCloneable<GitResourceStepReference>
{
    public string ActionName { get; } = actionName;
    /// <summary>
    /// RepositoryUrl is the only property that can be set after construction.
    /// </summary>
    public string RepositoryUrl { get; set; } = repositoryUrl;
    public GitReference GitReference { get; } = gitReference;
    public string GitResourceReferenceName { get; } = (gitResourceReferenceName ?? "");//A missing reference name in the step is normalised to mean 'primary' reference.
    public bool IsPrimaryReference => string.IsNullOrEmpty(GitResourceReferenceName);

    /// <summary>
    /// The already-normalised name is passed back in, so the clone keeps the same primary or named
    /// status.
    /// </summary>
    public GitResourceStepReference DeepClone() => new GitResourceStepReference(ActionName, GitReference, RepositoryUrl, GitResourceReferenceName);
}
