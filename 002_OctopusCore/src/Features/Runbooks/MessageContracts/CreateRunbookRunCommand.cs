/*
 * Defines the command that starts a runbook run from a chosen snapshot in one environment,
 * identified by ids rather than names. The constructor sets the four required ids. Tenant,
 * project, machine and action filters, form values, debug and priority modes, queue times,
 * comments and change request settings are optional and set afterward. The three reference
 * collections and the form-value dictionary start empty, so callers that omit them send empty
 * values rather than null.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Itsm;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.DebugModeValue;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookSnapshots;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Runbooks.MessageContracts
{
    [MessageContract]
    public class CreateRunbookRunCommand : ICommand<CreateRunbookRunCommand, CreateRunbookRunResponse>, ISpaceScoped
    {
        protected CreateRunbookRunCommand()
        {
        }

        public CreateRunbookRunCommand(SpaceId spaceId,
            RunbookSnapshotId runbookSnapshotId,
            RunbookId runbookId,
            DeploymentEnvironmentId environmentId)
        {
            SpaceId = spaceId;
            RunbookSnapshotId = runbookSnapshotId;
            RunbookId = runbookId;
            EnvironmentId = environmentId;
        }

        [Required]
        public SpaceId SpaceId { get; set; }

        [Required]
        public RunbookSnapshotId RunbookSnapshotId { get; set; }

        [Required]
        public RunbookId RunbookId { get; set; }

        [Required]
        public DeploymentEnvironmentId EnvironmentId { get; set; }

        [Optional]
        public TenantId? TenantId { get; set; }

        /// <summary>
        /// Plain bool, so an omitted value means false rather than unset.
        /// </summary>
        [Optional]
        public bool ForcePackageDownload { get; set; }

        /// <summary>
        /// Like the two machine lists below, this starts as an empty collection, so an omitted list
        /// arrives empty rather than null.
        /// </summary>
        [Optional]
        public ReferenceCollection SkipActions { get; set; } = new();

        [Optional]
        public ReferenceCollection SpecificMachineIds { get; set; } = new();

        [Optional]
        public ReferenceCollection ExcludedMachineIds { get; set; } = new();

        [Optional]
        public ProjectId? ProjectId { get; set; }

        [Optional]
        public bool UseGuidedFailure { get; set; }

        /// <summary>
        /// Starts as an empty dictionary, so callers can add entries without creating it first.
        /// </summary>
        [Optional]
        public Dictionary<string, string> FormValues { get; set; } = new();

        [Optional]
        public DebugModeValue DebugMode { get; set; }

        [Optional]
        public PriorityModeValue Priority { get; set; }

        /// <summary>
        /// Both queue times are nullable offsets, so a command may carry a queue time, an expiry,
        /// both or neither.
        /// </summary>
        [Optional]
        public DateTimeOffset? QueueTime { get; set; }

        [Optional]
        public DateTimeOffset? QueueTimeExpiry { get; set; }

        [Optional]
        public string? Comments { get; set; }

        [Optional]
        public ChangeRequestSettings[] ChangeRequestSettings { get; set; }
        
        /// <summary>
        /// Plain bool that is false when omitted.
        /// </summary>
        [Optional]
        public bool FailTargetDiscovery { get; set; }
    }
}
