/*
 * Describes what a command must supply to create a runbook in a project within a space, or to
 * clone one from the runbook named by Clone. Every member is read-only, so code holding this
 * interface can read the command but not change it. The process and published snapshot ids are
 * typed ids here. Several settings are nullable, so a caller can leave them unset.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using RunbookRetentionPolicy = CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRetentionPolicy;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookProcesses;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookSnapshots;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.MessageContracts.Features.TagSets;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Core.ExecutionsV2.Connectivity;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;

namespace Octopus.Core.Features.Runbooks.MessageContracts;

interface ICreateOrCloneRunbookCommand
{
    SpaceId SpaceId { get; }
    /// <summary>
    /// Refers to the source runbook for a clone; the interface does not show how a plain create is
    /// told apart from a clone.
    /// </summary>
    RunbookId Clone { get; }
    string Name { get; }
    string Slug { get; }
    string Description { get; }
    RunbookProcessId RunbookProcessId { get; }
    RunbookSnapshotId PublishedRunbookSnapshotId { get; }
    ProjectId ProjectId { get; }
    DeploymentConnectivityPolicy ConnectivityPolicy { get; }
    /// <summary>
    /// Nullable, like the guided failure mode, the package download flag and the tenancy mode
    /// below.
    /// </summary>
    RunbookEnvironmentScope? EnvironmentScope { get; }
    ReferenceCollection<DeploymentEnvironmentId> Environments { get; }
    GuidedFailureMode? DefaultGuidedFailureMode { get; }
    RunbookRetentionPolicy RunRetentionPolicy { get; }
    bool? ForcePackageDownload { get; }
    TenantedDeploymentMode? MultiTenancyMode { get; }
    TagCanonicalIdOrName[] RunbookTags { get; }
}
