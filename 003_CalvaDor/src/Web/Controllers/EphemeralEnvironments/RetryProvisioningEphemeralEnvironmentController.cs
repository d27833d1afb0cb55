/*
 * Handles a POST that retries provisioning of an ephemeral environment by sending the bound
 * command to the mediator through Do.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.EphemeralEnvironments.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.EphemeralEnvironments;

public class RetryProvisioningEphemeralEnvironmentController(IMediator mediator) : SpaceScopedApiController
{
    [HttpPost("projects/{projectId}/environments/ephemeral/{environmentId}/provisioning/retry")]
    public async Task<RetryProvisioningEphemeralEnvironmentResponse> RetryProvisioningEphemeralEnvironment(RetryProvisioningEphemeralEnvironmentCommand command, CancellationToken cancellationToken)
    {
        // The mediator's response is returned unchanged, and mediator is the captured
        // primary-constructor parameter.
        return await mediator.Do<RetryProvisioningEphemeralEnvironmentCommand, RetryProvisioningEphemeralEnvironmentResponse>(command, cancellationToken);
    }
}
