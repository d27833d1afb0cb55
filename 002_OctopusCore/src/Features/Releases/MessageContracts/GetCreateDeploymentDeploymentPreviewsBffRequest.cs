/*
 * Request for deployment preview data when creating a deployment of one release to a list of
 * environments and tenants in a space, answered by
 * GetCreateDeploymentDeploymentPreviewsBffResponse. Space, release and both lists are required,
 * and the optional flag defaults to false.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Forms;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Releases.MessageContracts
{
    [MessageContract]
    public class GetCreateDeploymentDeploymentPreviewsBffRequest : IRequest<GetCreateDeploymentDeploymentPreviewsBffRequest, GetCreateDeploymentDeploymentPreviewsBffResponse>
    {
        protected GetCreateDeploymentDeploymentPreviewsBffRequest()
        {
        }

        /// <summary>
        /// The lists are stored by reference, so later changes a caller makes to the underlying
        /// collections show through these properties.
        /// </summary>
        public GetCreateDeploymentDeploymentPreviewsBffRequest(
            SpaceId spaceId,
            ReleaseId releaseId,
            IReadOnlyList<DeploymentEnvironmentId> environmentIds,
            IReadOnlyList<TenantId> tenantIds)
        {
            SpaceId = spaceId;
            ReleaseId = releaseId;
            EnvironmentIds = environmentIds;
            TenantIds = tenantIds;
        }

        [Required] 
        public SpaceId SpaceId { get; set; }

        [Required]
        public ReleaseId ReleaseId { get; set; }

        [Required]
        public IReadOnlyList<DeploymentEnvironmentId> EnvironmentIds { get; set; }

        [Required]
        public IReadOnlyList<TenantId> TenantIds { get; set; }

        /// <summary>
        /// Not set by either constructor, so it stays false unless a caller assigns it.
        /// </summary>
        [Optional]
        public bool IncludeDisabledSteps { get; set; }
    }
}
