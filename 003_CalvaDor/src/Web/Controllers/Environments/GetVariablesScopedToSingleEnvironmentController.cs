/*
 * Reports the variables scoped only to one environment by sending the bound request to the
 * mediator and returning the Resource of its response.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Environments.MessageContracts;
using Octopus.Core.Features.Variables;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Environments;

public class GetVariablesScopedToSingleEnvironmentController : SpaceScopedWithDefaultSpaceApiController
{
    private readonly IMediator mediator;

    public GetVariablesScopedToSingleEnvironmentController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// As with the metadata route, the regex constraint needs a segment containing Environments-
    /// and digits, for example Environments-7. Other ids do not match this route.
    /// </summary>
    [HttpGet("environments/{environmentId:regex(Environments-\\d+)}/singlyScopedVariableDetails")]
    public async Task<VariablesScopedToDocumentResource> GetVariablesScopedToSingleEnvironment(GetVariablesScopedToSingleEnvironmentRequest request, CancellationToken cancellationToken)
    {
        return (await mediator.Request<GetVariablesScopedToSingleEnvironmentRequest, GetVariablesScopedToSingleEnvironmentResponse>(request, cancellationToken)).Resource;
    }
}
