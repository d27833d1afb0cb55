/*
 * Reports how many process templates exist in the platform hub Git repository configured for the
 * server. It first loads the hub persistence settings. When no repository URL is set, the count is
 * 0 and Git is never queried. Otherwise every template on the configured default branch is queried
 * and counted.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Telemetry.Collectors.SystemCollectors;
using Octopus.Core.Model;
using Octopus.Core.Model.Configuration.PlatformHubConnection;
using Octopus.Core.Model.PlatformHub;
using Octopus.Core.Model.ProcessTemplates;
using Octopus.Core.Persistence.Git;

namespace Octopus.Core.Features.Telemetry.Collectors.SystemCollectors;

public class ProcessTemplatesCountCollector : ISystemTelemetryCollector
{
    readonly IPlatformHubConnectionConfigurationStore platformHubConnectionConfigurationDocumentStore;
    readonly IReadOnlyGitDocumentQuery<ProcessTemplate, ProcessTemplateIdentifier> processTemplateGitDocumentQuery;

    public ProcessTemplatesCountCollector(IPlatformHubConnectionConfigurationStore platformHubConnectionConfigurationDocumentStore,
        IReadOnlyGitDocumentQuery<ProcessTemplate, ProcessTemplateIdentifier> processTemplateGitDocumentQuery)
    {
        this.platformHubConnectionConfigurationDocumentStore = platformHubConnectionConfigurationDocumentStore;
        this.processTemplateGitDocumentQuery = processTemplateGitDocumentQuery;
    }

    public string TelemetryKey => "processtemplates";

    public async Task<KeyValuePair<string, object>> Collect(CancellationToken cancellationToken)
    {
        var persistenceSettings = await platformHubConnectionConfigurationDocumentStore.GetPersistenceSettingsAsync(cancellationToken);
        // The connection id is built from a fixed string, so the query targets that one connection
        // id on every run.
        var platformHubConnectionId = "platformhubconnection".ToPlatformHubConnectionId();
        // A null, empty or whitespace URL means no hub repository is configured. For example, Url
        // = " " yields 0 without touching the Git query.
        var count = string.IsNullOrWhiteSpace(persistenceSettings.Url) ? 0 : (await processTemplateGitDocumentQuery.QueryAsync(platformHubConnectionId, persistenceSettings.DefaultBranch, cancellationToken)).Count;
        return new KeyValuePair<string, object>(TelemetryKey, count);
    }
}
