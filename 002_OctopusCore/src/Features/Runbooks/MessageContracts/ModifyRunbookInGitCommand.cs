/*
 * Describes a request to modify a runbook whose definition is stored in Git, together with its
 * response type. The public constructor fills the identity, name, Git ref and retention policy.
 * Every other setting is optional and keeps the default shown on its property when a caller or
 * binder does not set it.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using RunbookRetentionPolicy = CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRetentionPolicy;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.TagSets;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.MessageContracts.Git;
using CalvaDor.MessageContracts.Validation;
using Octopus.Core.ExecutionsV2.Connectivity;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;

namespace Octopus.Core.Features.Runbooks.MessageContracts
{
    /// <summary>
    /// The command is space-scoped and is also usable through IModifyRunbookCommand, alongside the
    /// database variant of the same contract.
    /// </summary>
    [MessageContract]
    public class ModifyRunbookInGitCommand : ICommand<ModifyRunbookInGitCommand, ModifyRunbookInGitResponse>, ISpaceScoped, IModifyRunbookCommand
    {
        /// <summary>
        /// Binders create the command with this constructor and then fill it through the public
        /// setters, so [Required] members are only guaranteed after validation.
        /// </summary>
        protected ModifyRunbookInGitCommand() { } //For auto binding

        public ModifyRunbookInGitCommand(SpaceId spaceId, RunbookId id, string name, ProjectId projectId, GitUnknownRef gitRef, RunbookRetentionPolicy runRetentionPolicy)
        {
            SpaceId = spaceId;
            Id = id;
            Name = name;
            ProjectId = projectId;
            GitRef = gitRef;
            RunRetentionPolicy = runRetentionPolicy;
        }

        [Required]
        public SpaceId SpaceId { get; set; }

        [Required]
        public RunbookId Id { get; set; }

        [Required]
        public string Name { get; set; }

        [Required]
        public ProjectId ProjectId { get; set; }

        /// <summary>
        /// GitRef selects the Git reference the change applies to, and ChangeDescription can
        /// accompany it.
        /// </summary>
        [Required]
        public GitUnknownRef GitRef { get; set; }

        [Optional]
        public string ChangeDescription { get; set; }

        [Required]
        public RunbookRetentionPolicy RunRetentionPolicy { get; set; }

        // Define defaults in code instead of as nullable, to avoid annoying null checks where this value is used.
        [Optional]
        public DeploymentConnectivityPolicy ConnectivityPolicy { get; set; } = new(){ AllowDeploymentsToNoTargets = true };

        /// <summary>
        /// Environments starts as an empty collection rather than null, so consumers can enumerate
        /// it without a check when the request omits it.
        /// </summary>
        [Optional]
        public ReferenceCollection<DeploymentEnvironmentId> Environments { get; set; } = new();

        /// <summary>
        /// RunbookTags defaults to an empty array for the same reason.
        /// </summary>
        [Optional] 
        public TagCanonicalIdOrName[] RunbookTags { get; set; } = [];

        [Optional]
        public string RunbookProcessId { get; set; }
        [Optional]
        [Slug]
        public string Slug { get; set; }
        
        [Optional]
        public string Description { get; set; }
        
        [Optional]
        public string PublishedRunbookSnapshotId { get; set; }
        
        /// <summary>
        /// The three enum settings are nullable, so an omitted value stays null instead of silently
        /// becoming the enum's first member.
        /// </summary>
        [Optional]
        public TenantedDeploymentMode? MultiTenancyMode { get; set; }
        
        [Optional]
        public RunbookEnvironmentScope? EnvironmentScope { get; set; }
        
        [Optional]
        public GuidedFailureMode? DefaultGuidedFailureMode { get; set; }
        
        /// <summary>
        /// Both flags are plain bools, so an omitted value reads as false.
        /// </summary>
        [Optional]
        public bool ForcePackageDownload { get; set; }
        
        [Optional]
        public bool FailTargetDiscovery { get; set; }
    }
}
