/*
 * Wraps an array of tenant-connected project summaries. The constructor stores the passed array as
 * is, so a null argument leaves the property null.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.DeploymentFreezes.Bff.MessageContracts
{
    [MessageContract]
    [Experimental]
    public class GetTenantConnectedProjectsBffResponse
    {
        public GetTenantConnectedProjectsBffResponse(TenantConnectedProjectSummary[] tenantProjectEnvironments)
        {
            TenantConnectedProjectSummaries = tenantProjectEnvironments;
        }

        [Optional]
        public TenantConnectedProjectSummary[] TenantConnectedProjectSummaries { get; set; }
    }
}
