/*
 * Asks for a preview of running a given runbook snapshot in one deployment environment, and is
 * answered by GetRunbookRunPreviewForRunbookSnapshotResponse. The constructor sets the required
 * space, snapshot and environment. Tenant, project and the disabled-steps flag are optional and
 * are set afterwards through properties.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookSnapshots;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

// ReSharper disable once CheckNamespace
namespace Octopus.Core.Features.RunbookSnapshots.MessageContracts
{
    [MessageContract]
    public class GetRunbookRunPreviewForRunbookSnapshotRequest : IRequest<GetRunbookRunPreviewForRunbookSnapshotRequest,
        GetRunbookRunPreviewForRunbookSnapshotResponse>
    {
        protected GetRunbookRunPreviewForRunbookSnapshotRequest()
        {
        }

        public GetRunbookRunPreviewForRunbookSnapshotRequest(
            SpaceId spaceId,
            RunbookSnapshotId id,
            DeploymentEnvironmentId environmentId
        )
        {
            SpaceId = spaceId;
            Id = id;
            EnvironmentId = environmentId;
        }

        [Required]
        public SpaceId SpaceId { get; set; } = null!;

        [Required]
        public RunbookSnapshotId Id { get; set; } = null!;

        [Required]
        public DeploymentEnvironmentId EnvironmentId { get; set; } = null!;

        /// <summary>
        /// Null when not given. The constructor never sets this or ProjectId, so a request that
        /// names a tenant or project needs an explicit assignment after construction.
        /// </summary>
        [Optional]
        public TenantId? Tenant { get; set; }

        [Optional]
        public ProjectId? ProjectId { get; set; }

        /// <summary>
        /// A plain bool, so when it is omitted it stays false.
        /// </summary>
        [Optional]
        public bool IncludeDisabledSteps { get; set; }
    }
}
