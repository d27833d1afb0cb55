/*
 * Reads the system-scoped audit stream configuration for GET audit-stream by sending
 * GetAuditStreamConfigurationRequest through the mediator's Request path.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.AuditStream.MessageContracts;
using Octopus.Core.Resources.AuditStream.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.AuditStream
{
    public class GetAuditStreamConfigurationController : SystemScopedApiController
    {
        readonly IMediator mediator;

        public GetAuditStreamConfigurationController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("audit-stream")]
        public async Task<AuditStreamConfigurationResource> GetAuditStreamConfiguration(GetAuditStreamConfigurationRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request(request, cancellationToken);
                        
            // Only the Resource inside the response is returned, so the body is a bare
            // AuditStreamConfigurationResource.
            return response.Resource;
        }
    }
}
