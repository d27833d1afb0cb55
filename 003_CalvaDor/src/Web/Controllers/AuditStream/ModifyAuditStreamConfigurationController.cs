/*
 * Replaces the audit stream configuration on PUT audit-stream, the same route the GET controller
 * reads.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.AuditStream.MessageContracts;
using Octopus.Core.Resources.AuditStream.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using Swashbuckle.AspNetCore.Annotations;

namespace CalvaDor.Web.Controllers.AuditStream
{   
    public class ModifyAuditStreamConfigurationController : SystemScopedApiController
    {
        readonly IMediator mediator;

        public ModifyAuditStreamConfigurationController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The Swagger attribute only documents the body as the desired state. The command goes
        /// through Do, and the response's Resource is returned, so a client gets back the same
        /// shape the GET serves.
        /// </summary>
        [HttpPut("audit-stream")]
        public async Task<AuditStreamConfigurationResource> ModifyAuditStreamConfiguration([SwaggerRequestBody("The desired state of the Audit Stream configuration")]ModifyAuditStreamConfigurationCommand command, 
            CancellationToken cancellationToken)
        {
            var response = await mediator.Do(command, cancellationToken);

            return response.Resource;
        }
    }
}
