/*
 * Carries the fields for creating a runbook in the database, with an optional Clone runbook id,
 * and defines a response that wraps the resulting RunbookResource. The constructor takes only the
 * values that are required alongside the space. Everything else is filled through setters. Several
 * optional members start with non-null defaults, so a caller that omits them still sends usable
 * values.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Octopus.Core.ExecutionsV2.Connectivity;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using RunbookRetentionPolicy = CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRetentionPolicy;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookProcesses;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookSnapshots;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.TagSets;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.MessageContracts.Validation;

namespace Octopus.Core.Features.Runbooks.MessageContracts
{
    [MessageContract]
    public class CreateOrCloneRunbookInDatabaseCommand : ICommand<CreateOrCloneRunbookInDatabaseCommand, CreateOrCloneRunbookInDatabaseResponse>, ICreateOrCloneRunbookCommand, ISpaceScoped
    {
        protected CreateOrCloneRunbookInDatabaseCommand()
        {
        }

        /// <summary>
        /// Sets the space, name, project and retention policy; Clone, Slug, Description and the
        /// other nullable options stay null unless assigned afterward.
        /// </summary>
        public CreateOrCloneRunbookInDatabaseCommand(SpaceId spaceId, string name, ProjectId projectId, RunbookRetentionPolicy runRetentionPolicy)
        {
            SpaceId = spaceId;
            Name = name;
            ProjectId = projectId;
            RunRetentionPolicy = runRetentionPolicy;
        }

        [Required] public SpaceId SpaceId { get; set; }

        [Optional] public RunbookId? Clone { get; set; }

        [Required]
        [PathSegment]
        public string Name { get; set; }

        [Optional]
        [Slug]
        public string? Slug { get; set; }

        [Optional] public string? Description { get; set; }

        [Optional] public RunbookProcessId? RunbookProcessId { get; set; }

        [Optional] public RunbookSnapshotId? PublishedRunbookSnapshotId { get; set; }

        [Required] public ProjectId ProjectId { get; set; }

        [Optional] public RunbookEnvironmentScope? EnvironmentScope { get; set; }

        [Optional] public ReferenceCollection<DeploymentEnvironmentId>? Environments { get; set; }

        /// <summary>
        /// Non-nullable and defaulted to allow runs with no deployment targets, so leaving it unset
        /// sends that policy rather than null.
        /// </summary>
        [Optional] public DeploymentConnectivityPolicy ConnectivityPolicy { get; set; } = new() { AllowDeploymentsToNoTargets = true };

        [Optional] public GuidedFailureMode? DefaultGuidedFailureMode { get; set; }

        /// <summary>
        /// Required, non-nullable and passed through the constructor, so a command built that way
        /// always carries a retention policy.
        /// </summary>
        [Required] public RunbookRetentionPolicy RunRetentionPolicy { get; set; }

        [Optional] public bool? ForcePackageDownload { get; set; }

        /// <summary>
        /// Defaults to an empty array, so a caller that sends no tags yields an empty list instead
        /// of null.
        /// </summary>
        [Optional]
        public TagCanonicalIdOrName[] RunbookTags { get; set; } = Array.Empty<TagCanonicalIdOrName>();

        [Optional] public TenantedDeploymentMode? MultiTenancyMode { get; set; }
    }

    [MessageContract]
    public class CreateOrCloneRunbookInDatabaseResponse
    {
        protected CreateOrCloneRunbookInDatabaseResponse()
        {
        }

        public CreateOrCloneRunbookInDatabaseResponse(RunbookResource resource)
        {
            Resource = resource;
        }

        /// <summary>
        /// Required, so a response without a resource fails validation.
        /// </summary>
        [Required] public RunbookResource Resource { get; set; }
    }
}
