/*
 * Holds the URL and credential used to reach a Git repository, and converts a Git identifier into
 * the path-with-ref form for its owner. The switch tests project, project template and platform
 * hub ids in that order. Any other IGitId throws ArgumentOutOfRangeException with the id in the
 * message.
 */
using System;
using Octopus.Core.Git;
using Octopus.Core.Model.GitCredentials;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Model.Git;

public class GitRepositoryAccessSettings : IGitRepositoryAccessSettings
{
    public GitRepositoryAccessSettings(string url, GitRepositoryAccessCredential credentials)
    {
        Url = url;
        Credentials = credentials;
    }

    public string Url { get; }
    /// <summary>
    /// Credentials can be replaced after construction, while Url is fixed by the constructor.
    /// </summary>
    public GitRepositoryAccessCredential Credentials { get; set; }
}

public static class GitIdExtensionMethods
{
    public static IPathWithGitRef ToPathWithGitRef(this IGitId gitId) =>
        gitId switch
        {
            Persistence.IProjectGitId projectGitId =>
                new ProjectPathWithGitRef(projectGitId.ProjectId, projectGitId.GitRef),
            Persistence.IProjectTemplateGitId projectTemplateGitId =>
                new ProjectTemplatePathWithGitRef(projectTemplateGitId.ProjectTemplateId.Slug, projectTemplateGitId.GitRef),
            PlatformHub.IPlatformHubGitId platformHubGitId =>
                new PlatformHub.PlatformHubPathWithGitRef(platformHubGitId.GitRef),
            _ => throw new ArgumentOutOfRangeException($"Unknown {nameof(gitId)}: {gitId}")
        };
}
