/*
 * Carries a space, project, environment and tenant id for priority tasks; it has no identity of
 * its own, since Id is always the empty string.
 */
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Core.Model;
using Octopus.Core.Persistence;
using Octopus.Data.Model;

namespace Octopus.Core.Features.ServerTasks
{
    public class PriorityTaskModel : IId, IMayHaveSpace
    {
        public PriorityTaskModel(SpaceId spaceId,
                ProjectId projectId,
                DeploymentEnvironmentId environmentId,
                TenantId tenantId)
        {
            SpaceId = spaceId;
            ProjectId = projectId;
            EnvironmentId = environmentId;
            TenantId = tenantId;
        }

        // Has no Id
        public string Id => string.Empty;

        /// <summary>
        /// SpaceId is fixed at construction, while the project, environment and tenant ids can be
        /// reassigned afterwards.
        /// </summary>
        public SpaceId SpaceId { get; }

        public ProjectId ProjectId { get; set; }
        public DeploymentEnvironmentId EnvironmentId { get; set; }
        public TenantId TenantId { get; set; }
    }
}
