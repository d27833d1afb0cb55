/*
 * Handles a POST that retries deprovisioning of an ephemeral environment by sending the bound
 * command to the mediator through Do.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.EphemeralEnvironments.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.EphemeralEnvironments;

public class RetryDeprovisioningEphemeralEnvironmentController(IMediator mediator) : SpaceScopedApiController
{
    [HttpPost("projects/{projectId}/environments/ephemeral/{environmentId}/deprovisioning/retry")]
    public async Task<RetryDeprovisioningEphemeralEnvironmentResponse> RetryDeprovisioningEphemeralEnvironment(RetryDeprovisioningEphemeralEnvironmentCommand command, CancellationToken cancellationToken)
    {
        // The mediator's response is returned unchanged, and mediator is the captured
        // primary-constructor parameter.
        return await mediator.Do<RetryDeprovisioningEphemeralEnvironmentCommand, RetryDeprovisioningEphemeralEnvironmentResponse>(command, cancellationToken);
    }
}
