/*
 * Declares a space-scoped request for tenants with missing variables, and its response, linked
 * through IRequest. Apart from the required SpaceId, the request has optional filters for tenant,
 * project and environment, plus a details flag. The response returns an array of
 * TenantsMissingVariablesResource.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Features.Tenants.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Tenants.MessageContracts
{
    [MessageContract]
    public class GetTenantMissingVariablesRequest : IRequest<GetTenantMissingVariablesRequest, GetTenantMissingVariablesResponse>, ISpaceScoped
    {
        protected GetTenantMissingVariablesRequest()
        {
        }

        public GetTenantMissingVariablesRequest(SpaceId spaceId)
        {
            SpaceId = spaceId;
        }

        [Required]
        public SpaceId SpaceId { get; set; }

        /// <summary>
        /// Unlike the bool flags on the other tenant requests, this one starts as true. A caller
        /// must set it to false explicitly to turn details off.
        /// </summary>
        [Optional]
        public bool IncludeDetails { get; set; } = true;

        /// <summary>
        /// This and the two filters below default to null. The constructor never sets them.
        /// </summary>
        [Optional]
        public TenantId? TenantId { get; set; }

        [Optional]
        public ProjectId? ProjectId { get; set; }

        [Optional]
        public DeploymentEnvironmentId? EnvironmentId { get; set; }
    }

    [MessageContract]
    public class GetTenantMissingVariablesResponse
    {
        protected GetTenantMissingVariablesResponse()
        {
        }

        public GetTenantMissingVariablesResponse(TenantsMissingVariablesResource[] tenantsMissingVariables)
        {
            TenantsMissingVariables = tenantsMissingVariables;
        }

        [Required]
        public TenantsMissingVariablesResource[] TenantsMissingVariables { get; set; }
    }
}
