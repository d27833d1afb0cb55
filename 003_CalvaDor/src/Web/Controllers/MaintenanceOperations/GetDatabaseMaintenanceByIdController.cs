/*
 * Serves a GET for a single database maintenance run selected by the id in the route. The bound
 * request is answered by the mediator and the whole response object is returned, and the
 * controller stays out of generated API descriptions.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.MaintenanceOperations.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.MaintenanceOperations
{
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class GetDatabaseMaintenanceByIdController : SystemScopedApiController
    {
        readonly IMediator mediator;

        public GetDatabaseMaintenanceByIdController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("maintenanceoperations/databasemaintenance/{id}")]
        public Task<GetDatabaseMaintenanceByIdResponse> GetDatabaseMaintenanceById(GetDatabaseMaintenanceByIdRequest request, CancellationToken cancellationToken)
            => mediator.Request<GetDatabaseMaintenanceByIdRequest, GetDatabaseMaintenanceByIdResponse>(request, cancellationToken);
    }
}
