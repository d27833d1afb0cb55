/*
 * Serves POST telemetry/recordPortalOperation. The bound command is passed to the mediator, and
 * its RecordPortalOperationTelemetryBffResponse is returned unchanged. The AllowGuest attribute
 * from Web.Infrastructure.Security is applied to the action.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Telemetry.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Web.Infrastructure.Security;

namespace CalvaDor.Web.Controllers.Telemetry
{
    public class RecordPortalOperationTelemetryBffController : SystemScopedBffController
    {
        readonly IMediator mediator;

        public RecordPortalOperationTelemetryBffController(IMediator mediator)
        {
            this.mediator = mediator;
        }
        
        [HttpPost("telemetry/recordPortalOperation")]
        [AllowGuest]
        public async Task<RecordPortalOperationTelemetryBffResponse> RecordPortalOperationTelemetryBff(RecordPortalOperationTelemetryBffCommand command, CancellationToken cancellationToken)
        {
            return await mediator.Do(command, cancellationToken);
        }
    }
}
