/*
 * Derives Git telemetry details for a deployment action. GetGitActionDetails chooses between the
 * action's external repository dependency and the project's own Git settings. It gathers the URL,
 * credential type, references and path filters from that source, then uses GetGitSource,
 * VariablesInPaths and GlobPathsInUse to summarise them into a GitActionDetails. Actions that use
 * no Git resource produce null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Octopus.Core.Features.Kubernetes;
using Octopus.Core.Features.Steps;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events.Builders;
using Octopus.Core.Model.Projects;
using CalvaDor.Extensibility.HostServices.Model;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events;

public static class GitManifestDataExtractor
{
    static class RepositorySources
    {
        public const string External = "External";
        public const string Project = "Project";
    }
    /// <summary>
    /// Pairs of host substring and display name, checked in order, so the first pair whose
    /// substring the host contains wins.
    /// </summary>
    static readonly (string, string)[] GitSources = new[]
    {
        ("bitbucket", "BitBucket"),
        ("github", "Github"),
        ("gitlab", "Gitlab"),
        ("beanstalk", "Beanstalk"),
        ("git-codecommit", "AWS Code Commit"),
        ("codebase", "Codebase"),
        ("azure", "Azure Repos"),
        ("visualstudio", "Azure Repos (visualstudio)"),
        ("buddy", "Buddy"),
        ("jetbrains", "Jetbrains Space"),
        ("glitch", "Glitch"),
        ("git.code.sf.net", "Sourceforge"),
        ("assembla", "Assembla")
    };
    /// <summary>
    /// Greedy match of a #{...} span, so "#{a}/x/#{b}" counts as a single match from the first "#{"
    /// to the last "}".
    /// </summary>
    static readonly Regex VariablesRegex = new(@"#{.*}", RegexOptions.Compiled);
    static readonly char[] GlobPatternCharacters = { '?', '*', '[', '{' };

    /// <summary>
    /// Callers pass a non-null URL; any URL whose host matches no known source, or that yields no
    /// host at all, gives "Unknown".
    /// </summary>
    public static string? GetGitSource(string? gitUrl)
    {
        string? host = null;
        if (gitUrl.StartsWith("git@"))
        {
            var colonIndex = gitUrl.IndexOf(':');
            if (colonIndex != -1) host = gitUrl.Substring(4, colonIndex - 4);
        }

        // Other URLs are parsed as absolute URIs; a relative or malformed string leaves host null.
        if (host is null && Uri.TryCreate(gitUrl, UriKind.Absolute, out var uri))
            host = uri.Host;

        if (host is not null)
        {
            foreach (var (source, name) in GitSources)
            {
                // A case-insensitive substring test, so "dev.azure.com" maps to "Azure Repos".
                if (host.Contains(source, StringComparison.InvariantCultureIgnoreCase))
                {
                    return name;
                }
            }
        }

        return "Unknown";
    }

    public static bool VariablesInPaths(IEnumerable<string>? paths) => paths?.Any(p => VariablesRegex.IsMatch(p)) ?? false;

    public static bool GlobPathsInUse(IEnumerable<string>? paths) => paths?.Select(p => VariablesRegex.Replace(p, "-")).Any(p => GlobPatternCharacters.Any(p.Contains)) ?? false;
    public static GitActionDetails? GetGitActionDetails(ISnapshot? snapshot, Octopus.Core.Model.Projects.Project project, DeploymentAction deploymentAction)
    {
        // Only external-repository, project-repository or Helm-values-from-project-repository
        // actions carry Git details.
        if (!deploymentAction.IsExternalRepositoryGitResourceAction() && !deploymentAction.IsProjectRepositoryGitResourceAction() && !deploymentAction.IsHelmValuesProjectRepositoryAction())
            return null;

        string? url = null;
        CalvaDor.MessageContracts.Features.GitCredentials.GitCredentialType? credentialType = null;
        string[]? paths = null;
        CalvaDor.MessageContracts.Features.GitCredentials.GitCredentialId? gitCredentialId = null;
        var gitReferenceDetails = new List<GitReferenceDetails>();

        if (deploymentAction.IsExternalRepositoryGitResourceAction())
        {
            var primaryDependency = deploymentAction.GitDependencies.GetPrimaryGitDependency();
            url = primaryDependency?.RepositoryUri;
            credentialType = primaryDependency?.GitCredentialType;
            gitCredentialId = primaryDependency?.GitCredentialId;
            paths = primaryDependency?.FilePathFilters;

            // Without a snapshot the reference list stays empty; each selected reference is
            // labelled External.
            if (snapshot is not null)
                gitReferenceDetails = snapshot.GetSelectedGitResourceReferences(deploymentAction).Select(gr => new GitReferenceDetails(gr.GitReference.GitCommit, gr.GitReference.GitRef,  RepositorySources.External, gr.GitResourceReferenceName)).ToList();
        }
        else if (deploymentAction.IsProjectRepositoryGitResourceAction() || deploymentAction.IsHelmValuesProjectRepositoryAction())
        {
            // URL and credential type are set only when the project itself is stored in Git;
            // otherwise they stay null, and so does gitSource.
            if (project.PersistenceSettings is Octopus.Core.Model.Projects.GitPersistenceSettings projectGitPersistenceSettings)
            {
                url = projectGitPersistenceSettings.Url;
                // Maps the project's access credential kind onto the Git credential enum; any
                // other kind gives null. gitCredentialId is never set on this branch.
                credentialType = projectGitPersistenceSettings.Credentials.Type switch
                {
                    CalvaDor.MessageContracts.Features.Projects.GitRepositoryAccessCredentialType.UsernamePassword => CalvaDor.MessageContracts.Features.GitCredentials.GitCredentialType.UsernamePassword,
                    CalvaDor.MessageContracts.Features.Projects.GitRepositoryAccessCredentialType.Anonymous => CalvaDor.MessageContracts.Features.GitCredentials.GitCredentialType.PlainText,
                    CalvaDor.MessageContracts.Features.Projects.GitRepositoryAccessCredentialType.GitCredentials => CalvaDor.MessageContracts.Features.GitCredentials.GitCredentialType.Library,
                    _ => null
                };
            }

            // Only a Release snapshot adds references: first the project's own commit and ref,
            // labelled Project with an empty name, then the selected resource references, labelled
            // External.
            if (snapshot is Octopus.Core.Model.Projects.Release release)
            {
                gitReferenceDetails.Add(new GitReferenceDetails(release.VersionControlReference?.GitCommit, release.VersionControlReference?.GitRef, RepositorySources.Project, ""));
                var projectGitReferences = release.GetSelectedGitResourceReferences(deploymentAction).Select(gr => new GitReferenceDetails(gr.GitReference.GitCommit, gr.GitReference.GitRef, RepositorySources.External, gr.GitResourceReferenceName)).ToList();
                gitReferenceDetails.AddRange(projectGitReferences);
            }

            // Stored filters are newline-separated text, split on the platform's newline sequence.
            if (deploymentAction.Properties.TryGetValue(Octopus.Variables.Special.SpecialVariables.Action.GitRepository.FilePathFilters, out var filePathFilters) && filePathFilters is { HasValue: true } && !string.IsNullOrEmpty(filePathFilters.Value))
                paths = filePathFilters.Value.Split(Environment.NewLine);

            var helmPaths = deploymentAction.Properties.GetProjectRepositoryFilePathFilters().ToArray();
            if (helmPaths.Length > 0)
                paths = paths?.Concat(helmPaths).ToArray() ?? helmPaths;
        }

        var gitSource = url is not null ? GetGitSource(url) : null;
        var inPaths = VariablesInPaths(paths);
        // A tri-state string: "True" when a glob character is seen outside variables, "Unknown"
        // when only variables are present, since they may expand to globs, otherwise "False".
        var globsInPath = GlobPathsInUse(paths) ? "True" : inPaths ? "Unknown" : "False";
        // With no paths the count is 0.
        var pathCount = paths?.Length ?? 0;
        return new GitActionDetails(url, credentialType, gitCredentialId, gitReferenceDetails, gitSource, pathCount, inPaths, globsInPath);
    }
}
