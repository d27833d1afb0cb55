/*
 * Defines the settable fields of a request to create a runbook in a project within a space. Unlike
 * the create-or-clone contract, it has no source runbook, process id or published snapshot id.
 * Every member has both get and set, so a caller can fill the request in steps.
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

interface ICreateRunbookCommandV2
{
    SpaceId SpaceId { get; set; }
    ProjectId ProjectId { get; set; }
    string Name { get; set; }
    string Slug { get; set; }
    string Description { get; set; }
    RunbookEnvironmentScope? EnvironmentScope { get; set; }
    TenantedDeploymentMode? MultiTenancyMode { get; set; }
    GuidedFailureMode? DefaultGuidedFailureMode { get; set; }
    DeploymentConnectivityPolicy ConnectivityPolicy { get; set; }
    /// <summary>
    /// The explicit public modifier here and on RunbookTags has no effect, since interface members
    /// are public by default.
    /// </summary>
    public ReferenceCollection<DeploymentEnvironmentId> Environments { get; set; }
    RunbookRetentionPolicy RunRetentionPolicy { get; set; }
    bool? ForcePackageDownload { get; set; }
    public TagCanonicalIdOrName[] RunbookTags { get; set; }
}
