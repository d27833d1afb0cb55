/*
 * Requests tenant-connected project summaries, taking tenant ids and project ids as two
 * independent arrays. Both default to empty, so an omitted list arrives as empty rather than null.
 */
using System;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.DeploymentFreezes.Bff.MessageContracts
{
    [MessageContract]
    [Experimental]
    public class GetTenantConnectedProjectsBffRequest : IRequest<GetTenantConnectedProjectsBffRequest, GetTenantConnectedProjectsBffResponse>
    {
        [Optional]
        public TenantId[] TenantIds { get; set; } = Array.Empty<TenantId>();

        [Optional]
        public ProjectId[] ProjectIds { get; set; } = Array.Empty<ProjectId>();
    }
}
