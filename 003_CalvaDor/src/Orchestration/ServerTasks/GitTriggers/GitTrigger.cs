using System.Collections.Generic;
using Octopus.Core.Model.GitCredentials;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Git.Repositories.References;

namespace CalvaDor.Orchestration.ServerTasks.GitTriggers;

/// <summary>
/// A resolved Git trigger that contains all sources corresponding to git dependencies in Sources array.
/// </summary>
/// <param name="Sources">An array that can have multiple git dependencies with the same value for specified git dependency name . This
/// can occur when the same dependency is referenced in multiple deployment actions.</param>
public record GitTrigger(
    ProjectTrigger Trigger,
    Project Project,
    Channel Channel,
    List<GitTriggerSource> Sources);

/// <summary>
/// References all the data needed to resolve a reference from a git source.
/// Copy from <see cref="ReferenceDataItemSource"/>.
/// </summary>
/// <param name="Action">The resulting action for a source change event</param>
/// <param name="GitDependencyName">The name of the git depending being referenced</param>
/// <param name="RepositoryUrl">The URL of the repository</param>
/// <param name="Branch">Result of <see cref="TrackedBranchName.Parse"/> for the specific branch reference</param>
/// <param name="Credentials">The credentials used to access the repository</param>
/// <param name="IncludePaths">Paths to filter on to see if a trigger should result in a release</param>
/// <param name="ExcludePaths">Paths to further filter on to see if a trigger should result in a release</param>
/// <param name="LatestReleaseGitReference">The last release used to determine if something has changed since the git ref has changed</param>
public record GitTriggerSource(
    DeploymentAction Action,
    string GitDependencyName,
    string RepositoryUrl,
    string Branch,
    GitRepositoryAccessCredential Credentials,
    string[] IncludePaths,
    string[] ExcludePaths,
    GitRepositoryReference? LatestReleaseGitReference = null);
