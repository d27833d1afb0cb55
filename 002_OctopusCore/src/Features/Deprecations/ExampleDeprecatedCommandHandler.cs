/*
 * Handles ExampleDeprecatedCommand by running the deprecation's Enforce first. A rejection throws
 * DeprecationException before any response is built.
 */
using Octopus.Core.Features.Deprecations.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Deprecations;

public class ExampleDeprecatedCommandHandler(ExampleEndpointDeprecation deprecation) : IHandleCommand<ExampleDeprecatedCommand, ExampleDeprecatedResponse>
{
    public async Task<ExampleDeprecatedResponse> Handle(ExampleDeprecatedCommand command, CancellationToken cancellationToken)
    {
        await deprecation.Enforce(command, cancellationToken);
        return new ExampleDeprecatedResponse();
    }
}
