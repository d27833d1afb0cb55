/*
 * Reads a single parent environment by the id route segment and returns the mediator's response
 * unchanged.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Environments.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.ParentEnvironments;

public class GetParentEnvironmentController : SpaceScopedApiController
{
    readonly IMediator mediator;

    public GetParentEnvironmentController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("parentEnvironments/{id}")]
    public async Task<GetParentEnvironmentResponse> GetParentEnvironment(GetParentEnvironmentRequest request, CancellationToken cancellationToken)
    {
        // Goes through mediator.Request, the query path, rather than Do, which the create, modify
        // and delete controllers use.
        return await mediator.Request(request, cancellationToken);
    }
}
