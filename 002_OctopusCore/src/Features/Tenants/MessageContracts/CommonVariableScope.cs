/*
 * Holds the environment IDs that a tenant's common variable value is scoped to;
 * TenantCommonVariablePayload, TenantCommonVariableV2 and MissingTenantCommonVariable all take it
 * as their scope.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;

namespace Octopus.Core.Features.Tenants.MessageContracts
{
    public class CommonVariableScope : ITenantVariableScope
    {
        public CommonVariableScope(ReferenceCollection<DeploymentEnvironmentId> environmentIds)
        {
            EnvironmentIds = environmentIds;
        }

        [Required]
        public ReferenceCollection<DeploymentEnvironmentId> EnvironmentIds { get; set; }
    }
}
