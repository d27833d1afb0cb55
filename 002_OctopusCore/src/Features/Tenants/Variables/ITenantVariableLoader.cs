/*
 * Declares loading evaluated tenant variables into a list, narrowed by optional tenant, project
 * and environment IDs.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Tenants.Variables
{
    public interface ITenantVariableLoader
    {
        /// <summary>
        /// Each ID defaults to null and the token to none, so callers may pass any subset of the
        /// filters.
        /// </summary>
        Task<List<EvaluatedTenantVariable>> Get(
            TenantId tenantId = null,
            ProjectId projectId = null,
            DeploymentEnvironmentId environmentId = null,
            CancellationToken cancellationToken = default(CancellationToken));
    }
}
