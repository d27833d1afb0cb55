/*
 * Lists the projects for one ephemeral environment through a BFF route, passing the bound request
 * to the mediator and returning its response unchanged.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.EphemeralEnvironments.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.EphemeralEnvironments;

/// <summary>
/// The primary-constructor parameter mediator is captured for use in the action, so no explicit
/// field or constructor body is needed.
/// </summary>
public class GetProjectsForEphemeralEnvironmentBffController(IMediator mediator) : SpaceScopedBffController
{
    [HttpGet("ephemeral-environments/{deploymentEnvironmentId}/projects")]
    public async Task<GetProjectsForEphemeralEnvironmentBffResponse> GetProjectsForEphemeralEnvironmentBff(GetProjectsForEphemeralEnvironmentBffRequest request, CancellationToken cancellationToken)
    {
        return await mediator.Request<GetProjectsForEphemeralEnvironmentBffRequest, GetProjectsForEphemeralEnvironmentBffResponse>(request, cancellationToken);
    }
}
