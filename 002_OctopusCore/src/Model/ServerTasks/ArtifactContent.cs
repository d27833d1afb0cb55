/*
 * A persistable record that keeps an artifact's Id together with its space, environment, tenant
 * and project scope, all taken from the artifact at construction.
 */
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Model.ServerTasks
{
    public class ArtifactContent : ICanBePersisted, ICanChangeSpace, IId
    {
        public ArtifactContent(Artifact artifact)
        {
            Id = artifact.Id;
            EnvironmentId = artifact.EnvironmentId;
            TenantId = artifact.TenantId;
            ProjectId = artifact.ProjectId;
            SpaceId = artifact.SpaceId;
        }

        public string Id { get; }

        public SpaceId SpaceId { get; private set; }
        public DeploymentEnvironmentId EnvironmentId { get; }
        public TenantId TenantId { get; }
        public ProjectId ProjectId { get; }

        /// <summary>
        /// Overwrites SpaceId with no check. Id and the other three scope ids keep the values taken
        /// from the artifact.
        /// </summary>
        public void ChangeSpaceId(SpaceId spaceId)
        {
            SpaceId = spaceId;
        }
    }
}
