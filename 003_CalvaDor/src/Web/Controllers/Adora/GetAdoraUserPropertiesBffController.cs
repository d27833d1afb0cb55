/*
 * Backend-for-frontend endpoint that returns user properties for behavioural telemetry. The
 * request goes through the mediator and the response is returned as is.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Adora.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.Adora;

public class GetAdoraUserPropertiesBffController : SystemScopedBffController
{
    readonly IMediator mediator;

    public GetAdoraUserPropertiesBffController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// This route sits on the system-scoped BFF controller base rather than under a space-scoped
    /// route.
    /// </summary>
    [HttpGet("adora/userproperties")]
    public async Task<GetAdoraUserPropertiesBffResponse> GetAdoraUserPropertiesBff(GetAdoraUserPropertiesBffRequest request, CancellationToken cancellationToken)
        => await mediator.Request(request, cancellationToken);
}
