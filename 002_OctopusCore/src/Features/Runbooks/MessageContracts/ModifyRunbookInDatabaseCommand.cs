/*
 * Command and response for modifying a runbook stored in the database. The constructor sets the
 * five required values: space, runbook Id, name, project, and run retention policy. Every other
 * setting is optional, and the defaults below decide what an unset property carries. The command
 * implements IModifyRunbookCommand, so it can be handled alongside other modify-runbook commands.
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
using CalvaDor.MessageContracts.Validation;
using Octopus.Core.ExecutionsV2.Connectivity;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;

namespace Octopus.Core.Features.Runbooks.MessageContracts
{
    [MessageContract]
    public class ModifyRunbookInDatabaseCommand : ICommand<ModifyRunbookInDatabaseCommand, ModifyRunbookInDatabaseResponse>, IModifyRunbookCommand
    {
        protected ModifyRunbookInDatabaseCommand()
        {
        }

        public ModifyRunbookInDatabaseCommand(SpaceId spaceId,
                                              RunbookId id,
                                              string name,
                                              ProjectId projectId,
                                              RunbookRetentionPolicy runRetentionPolicy)
        {
            SpaceId = spaceId;
            Id = id;
            Name = name;
            ProjectId = projectId;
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

        [Required]
        public RunbookRetentionPolicy RunRetentionPolicy { get; set; }

        /// <summary>
        /// The process, snapshot, and description values are plain strings, not typed ids.
        /// </summary>
        [Optional]
        public string RunbookProcessId { get; set; }
        
        /// <summary>
        /// Optional, but any value supplied must pass the Slug validation attribute.
        /// </summary>
        [Optional]
        [Slug]
        public string Slug { get; set; }

        [Optional]
        public string Description { get; set; }

        [Optional]
        public string PublishedRunbookSnapshotId { get; set; }

        /// <summary>
        /// Defaults to a policy that allows runs with no targets, so omitting this property does
        /// not block such runs.
        /// </summary>
        [Optional]
        public DeploymentConnectivityPolicy ConnectivityPolicy { get; set; } = new()
        {
            AllowDeploymentsToNoTargets = true,
        };

        /// <summary>
        /// The nullable enums (tenancy mode, environment scope, guided failure) are null when not
        /// given.
        /// </summary>
        [Optional]
        public TenantedDeploymentMode? MultiTenancyMode { get; set; }

        [Optional]
        public RunbookEnvironmentScope? EnvironmentScope { get; set; }

        /// <summary>
        /// Environments and RunbookTags default to empty collections, not null.
        /// </summary>
        [Optional]
        public ReferenceCollection<DeploymentEnvironmentId> Environments { get; set; } = new();

        [Optional]
        public TagCanonicalIdOrName[] RunbookTags { get; set; } = new TagCanonicalIdOrName[] { };

        [Optional]
        public GuidedFailureMode? DefaultGuidedFailureMode { get; set; }

        /// <summary>
        /// These flags default to false when omitted.
        /// </summary>
        [Optional]
        public bool ForcePackageDownload { get; set; }

        [Optional]
        public bool FailTargetDiscovery { get; set; }
    }
}
