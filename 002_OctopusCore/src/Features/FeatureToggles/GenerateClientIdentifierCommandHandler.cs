/*
 * Handles GenerateClientIdentifierCommand by passing the command's space, project, environment and
 * tenant ids, plus null for the fifth argument, to the client identifier creator, and returns the
 * identifier it produces wrapped in a GenerateClientIdentifierResponse.
 */
using Octopus.Core.Model.FeatureToggles;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.FeatureToggles;


namespace Octopus.Core.Features.FeatureToggles;

public class GenerateClientIdentifierCommandHandler(IFeatureToggleClientIdentifierCreator featureToggleClientIdentifierCreator) : IHandleCommand<GenerateClientIdentifierCommand, GenerateClientIdentifierResponse>
{
    public async Task<GenerateClientIdentifierResponse> Handle(GenerateClientIdentifierCommand command, CancellationToken cancellationToken)
    {
        var clientId = await featureToggleClientIdentifierCreator.Create(command.SpaceId, command.ProjectId, command.EnvironmentId, command.TenantId, null, cancellationToken);

        return new GenerateClientIdentifierResponse(clientId);
    }
}
