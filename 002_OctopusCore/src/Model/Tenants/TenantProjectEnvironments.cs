/*
 * Holds one project that a tenant is connected to, together with a mutable list of the
 * environments it is connected to in that project. Both constructors start from an empty list, and
 * the second replaces it with the distinct input ids.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using Newtonsoft.Json;

namespace Octopus.Core.Model.Tenants
{
    [Table("TenantProjectEnvironments")]
    public class TenantProjectEnvironments
    {
        public TenantProjectEnvironments(ProjectId projectId)
        {
            ProjectId = projectId;
            DeploymentEnvironmentIds = new List<DeploymentEnvironmentId>();
        }

        [JsonConstructor]
        public TenantProjectEnvironments(ProjectId projectId, IEnumerable<DeploymentEnvironmentId> deploymentEnvironmentIds) : this(projectId)
        {
            // Distinct keeps the first occurrence of each id in order, so [e1, e2, e1] becomes
            // [e1, e2]. A null sequence throws.
            DeploymentEnvironmentIds = deploymentEnvironmentIds.Distinct().ToList();
        }

        public ProjectId ProjectId { get; }
        public List<DeploymentEnvironmentId> DeploymentEnvironmentIds { get; private set; }

        /// <summary>
        /// Hands out the same list instance, typed as read-only.
        /// </summary>
        public void Deconstruct(out ProjectId projectId, out IReadOnlyList<DeploymentEnvironmentId> deploymentEnvironmentIds)
        {
            (projectId, deploymentEnvironmentIds) = (ProjectId, DeploymentEnvironmentIds);
        }
    }
}
