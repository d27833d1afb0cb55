/*
 * Handles a POST that marks provisioning of an ephemeral environment as successful. It sends the
 * bound command to the mediator through Do and returns the whole response.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.EphemeralEnvironments.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.EphemeralEnvironments;

public class MarkEphemeralEnvironmentProvisioningSuccessfulController(IMediator mediator) : SpaceScopedApiController
{
    /// <summary>
    /// The route nests the ephemeral environment under its project, so both projectId and
    /// environmentId appear in the path.
    /// </summary>
    [HttpPost("projects/{projectId}/environments/ephemeral/{environmentId}/provisioning/mark-successful")]
    public async Task<MarkEphemeralEnvironmentProvisioningSuccessfulResponse> MarkEphemeralEnvironmentProvisioningSuccessful(MarkEphemeralEnvironmentProvisioningSuccessfulCommand command, CancellationToken cancellationToken)
    {
        return await mediator.Do<MarkEphemeralEnvironmentProvisioningSuccessfulCommand, MarkEphemeralEnvironmentProvisioningSuccessfulResponse>(command, cancellationToken);
    }
}
