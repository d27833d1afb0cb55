/*
 * Handles a POST that marks deprovisioning of an ephemeral environment as successful. It sends the
 * bound command to the mediator through Do and returns the whole response.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.EphemeralEnvironments.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.EphemeralEnvironments;

public class MarkEphemeralEnvironmentDeprovisioningSuccessfulController(IMediator mediator) : SpaceScopedApiController
{
    /// <summary>
    /// The route nests the ephemeral environment under its project, so both projectId and
    /// environmentId appear in the path.
    /// </summary>
    [HttpPost("projects/{projectId}/environments/ephemeral/{environmentId}/deprovisioning/mark-successful")]
    public async Task<MarkEphemeralEnvironmentDeprovisioningSuccessfulResponse> MarkEphemeralEnvironmentDeprovisioningSuccessful(MarkEphemeralEnvironmentDeprovisioningSuccessfulCommand command, CancellationToken cancellationToken)
    {
        return await mediator.Do<MarkEphemeralEnvironmentDeprovisioningSuccessfulCommand, MarkEphemeralEnvironmentDeprovisioningSuccessfulResponse>(command, cancellationToken);
    }
}
