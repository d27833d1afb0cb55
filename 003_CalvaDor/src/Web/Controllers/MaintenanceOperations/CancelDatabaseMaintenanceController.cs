/*
 * Handles a POST that cancels a database maintenance run identified by the id segment of the
 * route. The bound command is executed by the mediator and its response is returned unchanged, and
 * the controller is hidden from generated API descriptions.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.MaintenanceOperations.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.MaintenanceOperations
{
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class CancelDatabaseMaintenanceController : SystemScopedApiController
    {
        readonly IMediator mediator;

        public CancelDatabaseMaintenanceController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpPost("maintenanceoperations/databasemaintenance/{id}/cancel")]
        public Task<CancelDatabaseMaintenanceResponse> CancelDatabaseMaintenance(CancelDatabaseMaintenanceCommand command, CancellationToken cancellationToken)
            => mediator.Do<CancelDatabaseMaintenanceCommand, CancelDatabaseMaintenanceResponse>(command, cancellationToken);
    }
}
