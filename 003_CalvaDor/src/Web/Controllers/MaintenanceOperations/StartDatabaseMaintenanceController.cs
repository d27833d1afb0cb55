/*
 * Handles a POST that starts database maintenance. The bound command is sent to the mediator as a
 * command and its response is returned unchanged, and the controller is excluded from generated
 * API descriptions.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.MaintenanceOperations.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.MaintenanceOperations
{
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class StartDatabaseMaintenanceController : SystemScopedApiController
    {
        readonly IMediator mediator;

        public StartDatabaseMaintenanceController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpPost("maintenanceoperations/startdatabasemaintenance")]
        public Task<StartDatabaseMaintenanceResponse> StartDatabaseMaintenance(StartDatabaseMaintenanceCommand command, CancellationToken cancellationToken)
            => mediator.Do<StartDatabaseMaintenanceCommand, StartDatabaseMaintenanceResponse>(command, cancellationToken);
    }
}
