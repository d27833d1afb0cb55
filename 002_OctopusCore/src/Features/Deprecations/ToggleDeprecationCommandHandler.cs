/*
 * Turns one deprecation on or off in the single stored DeprecationsConfiguration. It reads the
 * document, applies ToggleDeprecation with the command's Deprecation and Enabled values, and
 * writes the document back. Later IsFeatureEnabled checks that read the configuration through
 * DeprecationsConfigurationSource see the new value.
 */
using Octopus.Core.Features.Deprecations.MessageContracts;
using Octopus.Core.Model.Deprecations;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Deprecations;

public class ToggleDeprecationCommandHandler : IHandleCommand<ToggleDeprecationCommand, ToggleDeprecationResponse>
{
    private readonly IDocumentStore<DeprecationsConfiguration, string> deprecationsDocumentStore;
    
    public ToggleDeprecationCommandHandler(IDocumentStore<DeprecationsConfiguration, string> deprecationsDocumentStore)
    {
        this.deprecationsDocumentStore = deprecationsDocumentStore;
    }
    
    public async Task<ToggleDeprecationResponse> Handle(ToggleDeprecationCommand command, CancellationToken cancellationToken)
    {
        var deprecationsConfiguration = await deprecationsDocumentStore.GetAsync(DeprecationsConfiguration.SingletonId, cancellationToken);

        deprecationsConfiguration.ToggleDeprecation(command.Deprecation, command.Enabled);

        // Without this Update, the change would exist only on the loaded object.
        await deprecationsDocumentStore.Update(deprecationsConfiguration, cancellationToken);
        
        return new ToggleDeprecationResponse();
    }
}
