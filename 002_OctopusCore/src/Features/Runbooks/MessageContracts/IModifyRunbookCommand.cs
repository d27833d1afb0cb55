/*
 * Read-only view of a command that changes an existing runbook, found by Id within a space and
 * project. Unlike the create contracts, it has FailTargetDiscovery, and ForcePackageDownload is a
 * plain bool rather than bool?, so the command always states a value.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using RunbookRetentionPolicy = CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRetentionPolicy;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.MessageContracts.Features.TagSets;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Core.ExecutionsV2.Connectivity;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;

namespace Octopus.Core.Features.Runbooks.MessageContracts;

public interface IModifyRunbookCommand
{
    SpaceId SpaceId { get; }
    RunbookId Id { get; }
    string Name { get; }
    ProjectId ProjectId { get; }
    RunbookRetentionPolicy RunRetentionPolicy { get; }
    /// <summary>
    /// A plain string rather than the typed RunbookProcessId used by the create-or-clone contract,
    /// so the compiler does not check the id's type; PublishedRunbookSnapshotId is handled the same
    /// way.
    /// </summary>
    string RunbookProcessId { get; }
    string Slug { get; }
    string Description { get; }
    string PublishedRunbookSnapshotId { get; }
    TenantedDeploymentMode? MultiTenancyMode { get; }
    DeploymentConnectivityPolicy ConnectivityPolicy { get; }
    RunbookEnvironmentScope? EnvironmentScope { get; }
    ReferenceCollection<DeploymentEnvironmentId> Environments { get; }
    GuidedFailureMode? DefaultGuidedFailureMode { get; }
    bool ForcePackageDownload { get; }
    bool FailTargetDiscovery { get; }
    TagCanonicalIdOrName[] RunbookTags { get; }
}
