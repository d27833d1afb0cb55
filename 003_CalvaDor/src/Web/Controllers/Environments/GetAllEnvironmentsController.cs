/*
 * Exposes two GET routes for the full environment list, and both send the same request type to the
 * mediator. The legacy route returns only the bare Environments array, while the v1 route returns
 * the whole response object.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Environments.MessageContracts;
using Octopus.Core.Model.Environments;
using CalvaDor.Caching.DataVersion;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.Web.Infrastructure.Binders;

namespace CalvaDor.Web.Controllers.Environments;

public class GetAllEnvironmentsController : SpaceScopedWithDefaultSpaceApiController
{
    private readonly IMediator mediator;

    public GetAllEnvironmentsController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// Unwraps the response to a bare array and lists Ids in StringDelimitedByCommaSupportEnabled,
    /// which the v1 action below does not.
    /// </summary>
    [HttpGet("environments/all")] // Deprecated - keep for backwards compatibility
    [DataVersionCacheEnabled(typeof(StaticDeploymentEnvironment))]
    public async Task<EnvironmentResource[]> GetAllEnvironments_Legacy([StringDelimitedByCommaSupportEnabled(nameof(GetAllEnvironmentsRequest.Ids))] GetAllEnvironmentsRequest request, CancellationToken cancellationToken)
    {
        var response = await mediator.Request<GetAllEnvironmentsRequest, GetAllEnvironmentsResponse>(request, cancellationToken);
        return response.Environments;
    }

    /// <summary>
    /// Uses the same request, mediator call and DataVersionCacheEnabled type as the legacy route,
    /// but returns the response wrapper intact.
    /// </summary>
    [HttpGet("environments/all/v1")]
    [DataVersionCacheEnabled(typeof(StaticDeploymentEnvironment))]
    public async Task<GetAllEnvironmentsResponse> GetAllEnvironments(GetAllEnvironmentsRequest request, CancellationToken cancellationToken)
    {
        return await mediator.Request<GetAllEnvironmentsRequest, GetAllEnvironmentsResponse>(request, cancellationToken);
    }
}
