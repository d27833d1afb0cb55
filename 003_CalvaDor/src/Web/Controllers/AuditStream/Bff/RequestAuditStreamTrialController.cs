/*
 * Backend-for-frontend endpoint at POST audit-stream/request-audit-stream-trial. It sends
 * RequestAuditStreamTrialCommand through the mediator and returns the response object unchanged.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.AuditStream.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.AuditStream.Bff
{
    public class RequestAuditStreamTrialController : SystemScopedBffController
    {
        readonly IMediator mediator;

        public RequestAuditStreamTrialController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpPost("audit-stream/request-audit-stream-trial")]
        public async Task<RequestAuditStreamTrialResponse> RequestAuditStreamTrial(RequestAuditStreamTrialCommand command, CancellationToken cancellationToken)
        {
            // Unlike the public audit-stream controllers, this returns the whole response rather
            // than a Resource property taken from it.
            var response = await mediator.Do(command, cancellationToken);

            return response;
        }
    }
}
