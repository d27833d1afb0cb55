/*
 * Reports how many compliance policies exist in the platform hub's Git repository, as one system
 * telemetry entry. Collect first reads the connection's persistence settings. Only when a
 * repository URL is configured does it query the policies on that repository's default branch and
 * count them.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Configuration.PlatformHubConnection;
using Octopus.Core.Model.CompliancePolicies;
using Octopus.Core.Model.PlatformHub;
using Octopus.Core.Persistence.Git;

namespace Octopus.Core.Features.Telemetry.Collectors.SystemCollectors;

public class CompliancePoliciesCountCollector : ISystemTelemetryCollector
{
    private readonly IPlatformHubConnectionConfigurationStore platformHubConnectionConfigurationDocumentStore;
    private readonly IReadOnlyGitDocumentQuery<CompliancePolicy, CompliancePolicyIdentifier> compliancePoliciesGitDocumentQuery;

    public CompliancePoliciesCountCollector(IPlatformHubConnectionConfigurationStore platformHubConnectionConfigurationDocumentStore,
        IReadOnlyGitDocumentQuery<CompliancePolicy, CompliancePolicyIdentifier> compliancePoliciesGitDocumentQuery)
    {
        this.platformHubConnectionConfigurationDocumentStore = platformHubConnectionConfigurationDocumentStore;
        this.compliancePoliciesGitDocumentQuery = compliancePoliciesGitDocumentQuery;
    }

    public string TelemetryKey => "policies";

    public async Task<KeyValuePair<string, dynamic?>> Collect(CancellationToken cancellationToken)
    {
        var persistenceSettings = await platformHubConnectionConfigurationDocumentStore.GetPersistenceSettingsAsync(cancellationToken);

        // The connection id is derived from a fixed string, so the query always targets the same
        // single connection.
        var connectionId = "platformhubconnection".ToPlatformHubConnectionId();
        // A null, empty or whitespace Url reports 0 without querying Git at all. Any other Url
        // leads to a query on DefaultBranch, and the entry holds the size of the returned set.
        var policiesCount = !string.IsNullOrWhiteSpace(persistenceSettings.Url)
            ? (await compliancePoliciesGitDocumentQuery.QueryAsync(connectionId, persistenceSettings.DefaultBranch, cancellationToken)).Count
            : 0;

        return new KeyValuePair<string, dynamic?>(TelemetryKey, policiesCount);
    }
}
