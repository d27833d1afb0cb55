/*
 * Carries the space, project, environment and tenant ids of a request to view live status. It
 * implements the space, id and persistence interfaces, so it can be checked by the restriction map
 * like a stored space document.
 */
using Octopus.Core.Model;
using Octopus.Core.Model.Machines;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap.Observability
{
    public class ViewLiveStatusRequest : IMayHaveSpace, IId, IId<string>, ICanBePersisted
    {
        /// <summary>
        /// All four ids are stored exactly as given; the constructor does not check any of them for
        /// null.
        /// </summary>
        public ViewLiveStatusRequest(
            SpaceId spaceId,
            ProjectId projectId,
            DeploymentEnvironmentId environmentId,
            TenantId tenantId)
        {
            SpaceId = spaceId;
            ProjectId = projectId;
            EnvironmentId = environmentId;
            TenantId = tenantId;
        }

        public SpaceId SpaceId { get; set; }

        public ProjectId ProjectId { get; set; }

        /// <summary>
        /// EnvironmentId and TenantId can be set only inside the class, while SpaceId and ProjectId
        /// stay publicly settable.
        /// </summary>
        public DeploymentEnvironmentId EnvironmentId { get; private set; }

        public TenantId TenantId { get; private set; }

        public string Id { get; }
    }
}
