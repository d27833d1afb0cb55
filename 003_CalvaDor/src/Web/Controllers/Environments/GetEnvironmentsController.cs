/*
 * Offers two GET routes for environment listings that share one request type. The legacy route
 * returns just the Environments collection, while v1 returns the whole response object.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Environments.MessageContracts;
using Octopus.Core.Model.Environments;
using CalvaDor.Caching.DataVersion;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.Web.Infrastructure.Binders;
// ReSharper disable RouteTemplates.ActionRoutePrefixCanBeExtractedToControllerRoute

namespace CalvaDor.Web.Controllers.Environments;

public class GetEnvironmentsController : SpaceScopedWithDefaultSpaceApiController
{
    private readonly IMediator mediator;

    public GetEnvironmentsController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// Only this action lists Ids in StringDelimitedByCommaSupportEnabled; the v1 action below has
    /// no such attribute on its request.
    /// </summary>
    [HttpGet("environments")] // Deprecated - keep for backwards compatibility
    public async Task<ResourceCollection<EnvironmentResource>> GetEnvironments_Legacy([StringDelimitedByCommaSupportEnabled(nameof(GetEnvironmentsRequest.Ids))] GetEnvironmentsRequest request, CancellationToken cancellationToken)
    {
        var response = await mediator.Request<GetEnvironmentsRequest, GetEnvironmentsResponse>(request, cancellationToken);
        return response.Environments;
    }

    [HttpGet("environments/v1")]
    public Task<GetEnvironmentsResponse> GetEnvironments(GetEnvironmentsRequest request, CancellationToken cancellationToken)
    {
        // Returns the mediator's task directly instead of awaiting it, so no async state machine
        // is built and the response passes through unchanged.
        return mediator.Request<GetEnvironmentsRequest, GetEnvironmentsResponse>(request, cancellationToken);
    }
}
