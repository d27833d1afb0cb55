/*
 * A front-end endpoint that returns the current user's messaging properties by forwarding the
 * request to the mediator and returning its response without change.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.InAppMessaging.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.InAppMessaging;

public class GetCurrentUserPropertiesBffController : SystemScopedBffController
{
    readonly IMediator mediator;
    public GetCurrentUserPropertiesBffController(IMediator mediator)
    {
        this.mediator = mediator;
    }
    
    /// <summary>
    /// A GET with no route parameters; the request object is passed to the mediator as bound.
    /// </summary>
    [HttpGet("messaging/userproperties")]
    public async Task<GetCurrentUserPropertiesBffResponse> GetCurrentUserPropertiesBff(GetCurrentUserPropertiesBffRequest request, CancellationToken cancellationToken)
        => await mediator.Request<GetCurrentUserPropertiesBffRequest, GetCurrentUserPropertiesBffResponse>(request, cancellationToken);
}
