/*
 * Serves an experimental GET of parentEnvironments/{id} on the SpaceScopedApiController base. It
 * sends the bound GetParentEnvironmentRequest to the mediator's Request and returns its
 * GetParentEnvironmentResponse unchanged.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Environments.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.ParentEnvironment;

[ExperimentalApi]
public class GetParentEnvironmentController : SpaceScopedApiController
{
    /// <summary>
    /// This is the only dependency, set once in the constructor and used by the single action.
    /// </summary>
    readonly IMediator mediator;

    public GetParentEnvironmentController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("parentEnvironments/{id}")]
    public async Task<GetParentEnvironmentResponse> GetParentEnvironment(GetParentEnvironmentRequest request, CancellationToken cancellationToken)
    {
        return await mediator.Request<GetParentEnvironmentRequest, GetParentEnvironmentResponse>(request, cancellationToken);
    }
}
