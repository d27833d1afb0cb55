/*
 * Clones a feature toggle in four steps. It loads the source toggle by id and builds a
 * CreateFeatureToggleCommand with the new name and copies of every environment's settings. It
 * sends that command through the mediator and returns the created toggle's data as a clone
 * response. The clone stays in the source toggle's space and project.
 */
using System.Linq;
using CalvaDor.MessageContracts.Features.FeatureToggles;
using Octopus.Core.Features.Toggles;
using Octopus.Core.Model.Toggles;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Toggles;

namespace Octopus.Core.Features.FeatureToggles;

public class CloneFeatureToggleCommandHandler : IHandleCommand<CloneFeatureToggleCommand, CloneFeatureToggleResponse>
{
    IMediator mediator;
    IDocumentStore<FeatureToggle, FeatureToggleId> featureToggleDocumentStore;

    public CloneFeatureToggleCommandHandler(IMediator mediator, IDocumentStore<FeatureToggle, FeatureToggleId> featureToggleDocumentStore)
    {
        this.mediator = mediator;
        this.featureToggleDocumentStore = featureToggleDocumentStore;
    }
    
    public async Task<CloneFeatureToggleResponse> Handle(CloneFeatureToggleCommand command, CancellationToken cancellationToken)
    {
        var featureToggle = await featureToggleDocumentStore.GetAsync(command.Id, cancellationToken);
        var commandToSend = new CreateFeatureToggleCommand(
                featureToggle.SpaceId, 
                featureToggle.ProjectId, 
                name: command.Name,
                environments: featureToggle.Environments.Select(env =>
                {
                    // The strategy enum travels as its ToString name inside a ToggleStrategyValue.
                    // Tenants and excluded tenants become id arrays, and segments become key/value
                    // pairs, so the create command receives plain values.
                    return new CreateFeatureToggleEnvironment(env.DeploymentEnvironmentId, env.IsEnabled, new ToggleStrategyValue(env.ToggleStrategy.ToString()))
                    {
                        RolloutPercentage = env.RolloutPercentage,
                        TenantIds = env.Tenants.Select(t => t.TenantId).ToArray(),
                        ExcludedTenantIds = env.ExcludedTenants.Select(t => t.TenantId).ToArray(),
                        Segments = env.Segments.Select(s => KeyValuePair.Create(s.Key, s.Value)).ToArray()
                    };
                }).ToArray()
            )
            {
                // The description is copied over. The slug is not copied; the returned slug comes
                // from the create response.
                Description = featureToggle.Description
            };
        // Creation goes through the mediator, so the create command's handling applies to the
        // clone as it does to any new toggle.
        var response = await mediator.Do(commandToSend, cancellationToken);
        return new CloneFeatureToggleResponse(response.Id, response.SpaceId, response.ProjectId, response.Name, response.Slug, response.Environments)
        {
            Description = response.Description
        };
    }
}
