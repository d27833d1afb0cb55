/*
 * Groups Git-backed projects by the hosting provider guessed from their repository URL. Enabled
 * projects that store Git settings with username/password credentials are queried for their URLs.
 * Each URL is classified by host substring, and the counts per provider are returned as one
 * telemetry value. The same pipeline runs per space or across all space partitions.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.GitCredentials;
using Octopus.Core.Model.GitCredentials.Spaces;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors;

public class GitProjectsGitProvidersCollector : ISpaceTelemetryCollector
{
    private readonly IDocumentStore<Project, string> projectDocumentStore;

    public GitProjectsGitProvidersCollector(IDocumentStore<Project, string> projectDocumentStore)
    {
        this.projectDocumentStore = projectDocumentStore;
    }

    public string TelemetryKey => "gitprojectsgitproviders";

    public async Task<System.Collections.Generic.KeyValuePair<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
    {
        var gitProviders = await GetGitProjectUrls(projectDocumentStore.ForAllSpacePartitions(), cancellationToken);
        return new(TelemetryKey, GetGitProjectsGitProvidersMetric(gitProviders));
    }
    
    public async Task<System.Collections.Generic.KeyValuePair<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
    {
        var gitProviders = await GetGitProjectUrls(projectDocumentStore.ForSpace(spaceId), cancellationToken);
        return new(TelemetryKey, GetGitProjectsGitProvidersMetric(gitProviders));
    }

    /// <summary>
    /// Only providers that occur appear in the result. Example: two github.com URLs and one
    /// gitlab.com URL give [(GitHub, 2), (GitLab, 1)]; an empty input gives an empty array.
    /// </summary>
    internal static GitProjectsGitProvidersMetric[] GetGitProjectsGitProvidersMetric(string[] urls)
    {
        return urls
            .GroupBy(GetProviderFromUrl)
            .Select(group => new GitProjectsGitProvidersMetric(group.Key, group.Count()))
            .ToArray();
    }

    /// <summary>
    /// Checks run in order and the first match wins, so a host containing both "github" and
    /// "gitlab" is reported as GitHub. Matching is a case-insensitive substring test on the host
    /// only, not on the path.
    /// </summary>
    internal static string GetProviderFromUrl(string url)
    {
        // Relative or unparsable strings cannot be classified by host and are grouped as
        // "Invalid".
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return "Invalid";

        // Absolute URIs can still have an empty host, and these are grouped as "None" rather than
        // "Other".
        if (string.IsNullOrWhiteSpace(uri.Host))
            return "None";

        if (uri.Host.Contains("github", StringComparison.OrdinalIgnoreCase))
            return "GitHub";

        if (uri.Host.Contains("bitbucket", StringComparison.OrdinalIgnoreCase))
            return "BitBucket";

        if (uri.Host.Contains("gitlab", StringComparison.OrdinalIgnoreCase))
            return "GitLab";

        if (uri.Host.Contains("visualstudio", StringComparison.OrdinalIgnoreCase) || uri.Host.Contains("dev.azure", StringComparison.OrdinalIgnoreCase))
            return "Azure DevOps";

        return "Other";
    }

    /// <summary>
    /// Filtering runs in the store query; the URL objects are turned into strings only after
    /// materialisation. Projects that use other credential types or are disabled are not counted at
    /// all.
    /// </summary>
    static async Task<string[]> GetGitProjectUrls(IDocumentStore<Project, string> scopedDocumentStore, CancellationToken cancellationToken)
    {
        return (await scopedDocumentStore.Query()
                .Where(p => p.PersistenceSettings is GitPersistenceSettings)
                .Where(p => !p.IsDisabled)
                .Select(p => (GitPersistenceSettings)p.PersistenceSettings!)
                .Where(s => s.Credentials is UsernamePasswordGitRepositoryAccessCredential)
                .Select(s => s.Url)
                .ToListAsync(cancellationToken))
            .Select(u => u.ToString())
            .ToArray();
    }
}

/// <summary>
/// One row of the provider metric: a provider label and how many qualifying project URLs mapped to
/// it.
/// </summary>
public class GitProjectsGitProvidersMetric
{
    public GitProjectsGitProvidersMetric(string provider, int count)
    {
        Provider = provider;
        Count = count;
    }
    
    public string Provider { get; set; }
    public int Count { get; set; }
}
