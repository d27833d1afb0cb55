/*
 * Serves a GET listing database maintenance runs. The bound request goes to the mediator, and only
 * the DatabaseMaintenances collection of its reply is returned, as a read-only list, so the body
 * is the bare list rather than the response wrapper.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.MaintenanceOperations.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.MaintenanceOperations
{
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class GetDatabaseMaintenanceController : SystemScopedApiController
    {
        readonly IMediator mediator;

        public GetDatabaseMaintenanceController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("maintenanceoperations/databasemaintenance")]
        public async Task<IReadOnlyList<DatabaseMaintenanceResource>> GetDatabaseMaintenance(GetDatabaseMaintenanceRequest request, CancellationToken cancellationToken)
            => (await mediator.Request<GetDatabaseMaintenanceRequest, GetDatabaseMaintenanceResponse>(request, cancellationToken))
            .DatabaseMaintenances;
    }
}
