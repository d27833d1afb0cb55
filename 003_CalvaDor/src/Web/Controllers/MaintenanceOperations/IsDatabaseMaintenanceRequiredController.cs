/*
 * Answers a GET asking whether database maintenance is required. The bound request is passed to
 * the mediator as a request and its response object is returned whole, and ApiExplorerSettings
 * hides the controller from generated API descriptions.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.MaintenanceOperations.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.MaintenanceOperations
{
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class IsDatabaseMaintenanceRequiredController : SystemScopedApiController
    {
        readonly IMediator mediator;

        public IsDatabaseMaintenanceRequiredController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("maintenanceoperations/isdatabasemaintenancerequired")]
        public Task<IsDatabaseMaintenanceRequiredResponse> IsDatabaseMaintenanceRequired(IsDatabaseMaintenanceRequiredRequest request, CancellationToken cancellationToken)
            => mediator.Request<IsDatabaseMaintenanceRequiredRequest, IsDatabaseMaintenanceRequiredResponse>(request, cancellationToken);
    }
}
