/*
 * Defines the command for creating a runbook stored in the database, and a response that echoes
 * the new runbook's project, id, name and slug as a flat record. The constructor takes only space,
 * project and name. Every other setting is optional and nullable, except the connectivity policy
 * and the tags, which start with defaults.
 */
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
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.Runbooks.MessageContracts
{
    [MessageContract]
    public class CreateRunbookInDatabaseCommandV2 : ICommand<CreateRunbookInDatabaseCommandV2, CreateRunbookInDatabaseResponseV2>, ICreateRunbookCommandV2, ISpaceScoped
    {
        protected CreateRunbookInDatabaseCommandV2()
        {
        }

        /// <summary>
        /// Sets only the three required members.
        /// </summary>
        public CreateRunbookInDatabaseCommandV2(SpaceId spaceId, ProjectId projectId, string name)
        {
            SpaceId = spaceId;
            ProjectId = projectId;
            Name = name;
        }

        [Required] public SpaceId SpaceId { get; set; }

        [Required] public ProjectId ProjectId { get; set; }

        [Required]
        public string Name { get; set; }

        [Optional]
        public string? Slug { get; set; }

        [Optional] public string? Description { get; set; }

        [Optional] public RunbookEnvironmentScope? EnvironmentScope { get; set; }

        [Optional] public TenantedDeploymentMode? MultiTenancyMode { get; set; }

        [Optional] public GuidedFailureMode? DefaultGuidedFailureMode { get; set; }

        [Optional] public ReferenceCollection<DeploymentEnvironmentId>? Environments { get; set; }

        /// <summary>
        /// Defaulted to allow runs with no deployment targets, so an unset value sends that policy
        /// rather than null.
        /// </summary>
        [Optional] public DeploymentConnectivityPolicy ConnectivityPolicy { get; set; } = new() { AllowDeploymentsToNoTargets = true };

        /// <summary>
        /// Optional and nullable here, so a command may reach its handler with no retention policy
        /// at all.
        /// </summary>
        [Optional] public RunbookRetentionPolicy? RunRetentionPolicy { get; set; }

        [Optional] public bool? ForcePackageDownload { get; set; }

        /// <summary>
        /// Starts as an empty array, so an untagged runbook sends no tags rather than null.
        /// </summary>
        [Optional]
        public TagCanonicalIdOrName[] RunbookTags { get; set; } = Array.Empty<TagCanonicalIdOrName>();
    }

    [MessageContract]
    public class CreateRunbookInDatabaseResponseV2
    {
        protected CreateRunbookInDatabaseResponseV2()
        {
        }

        /// <summary>
        /// Slug is required in the response even though the command's slug is optional and may be
        /// null.
        /// </summary>
        public CreateRunbookInDatabaseResponseV2(ProjectId projectId, RunbookId id, string name, string slug)
        {
            ProjectId = projectId;
            Id = id;
            Name = name;
            Slug = slug;
        }

        [Required] public ProjectId ProjectId { get; set; }

        [Required] public RunbookId Id { get; set; }

        [Required] public string Name { get; set; }

        [Required] public string Slug { get; set; }
    }
}
