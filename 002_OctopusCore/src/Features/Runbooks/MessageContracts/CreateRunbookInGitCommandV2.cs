/*
 * Defines the command for creating a runbook kept in a Git-backed project, and its response. The
 * command has the same optional settings as the database variant, but adds a required Git ref
 * given as a GitUnknownRef and an optional change description. The response returns the project,
 * runbook id, name, slug and the ref as a plain string. Only space, project, name and ref go
 * through the constructor; the rest are set through setters.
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
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.Runbooks.MessageContracts
{
    [MessageContract]
    public class CreateRunbookInGitCommandV2 : ICommand<CreateRunbookInGitCommandV2, CreateRunbookInGitResponseV2>, ICreateRunbookCommandV2, ISpaceScoped
    {
        protected CreateRunbookInGitCommandV2()
        {
        }

        /// <summary>
        /// Takes the four required values; ChangeDescription, Slug and every other nullable option
        /// stay null unless set afterward.
        /// </summary>
        public CreateRunbookInGitCommandV2(SpaceId spaceId, ProjectId projectId, string name, GitUnknownRef gitRef)
        {
            SpaceId = spaceId;
            ProjectId = projectId;
            Name = name;
            GitRef = gitRef;
        }

        [Required] public SpaceId SpaceId { get; set; }

        [Required] public ProjectId ProjectId { get; set; }

        [Required]
        public string Name { get; set; }

        /// <summary>
        /// Required, so validation rejects a command whose ref was never set.
        /// </summary>
        [Required] public GitUnknownRef GitRef { get; set; }

        /// <summary>If set, a version-control commit record will be created describing the change made in this commit.
        /// If blank, a commit record will not be created.</summary>
        [Optional]
        public string? ChangeDescription { get; set; }

        [Optional]
        public string? Slug { get; set; }

        [Optional] public string? Description { get; set; }

        [Optional] public RunbookEnvironmentScope? EnvironmentScope { get; set; }

        [Optional] public TenantedDeploymentMode? MultiTenancyMode { get; set; }

        [Optional] public GuidedFailureMode? DefaultGuidedFailureMode { get; set; }

        [Optional] public ReferenceCollection<DeploymentEnvironmentId>? Environments { get; set; }

        /// <summary>
        /// Defaults to allowing runs with no deployment targets, so leaving it unset sends that
        /// policy rather than null.
        /// </summary>
        [Optional] public DeploymentConnectivityPolicy ConnectivityPolicy { get; set; } = new() { AllowDeploymentsToNoTargets = true };

        /// <summary>
        /// Optional and nullable, so the command may carry no retention policy.
        /// </summary>
        [Optional] public RunbookRetentionPolicy? RunRetentionPolicy { get; set; }

        [Optional] public bool? ForcePackageDownload { get; set; }
        
        /// <summary>
        /// Empty by default, so a command without tags sends an empty array, not null.
        /// </summary>
        [Optional]
        public TagCanonicalIdOrName[] RunbookTags { get; set; } = Array.Empty<TagCanonicalIdOrName>();
    }

    [MessageContract]
    public class CreateRunbookInGitResponseV2
    {
        protected CreateRunbookInGitResponseV2()
        {
        }

        /// <summary>
        /// GitRef comes back as a string, unlike the command's GitUnknownRef; it is required along
        /// with every other response field.
        /// </summary>
        public CreateRunbookInGitResponseV2(ProjectId projectId, RunbookId id, string name, string slug, string gitRef)
        {
            ProjectId = projectId;
            Id = id;
            Name = name;
            Slug = slug;
            GitRef = gitRef;
        }

        [Required] public ProjectId ProjectId { get; set; }

        [Required] public RunbookId Id { get; set; }

        [Required] public string Name { get; set; }

        [Required] public string Slug { get; set; }

        [Required] public string GitRef { get; set; }
    }
}
