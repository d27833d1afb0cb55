/*
 * Answers the configuration request with the toggles from IConfiguredFeatureToggleProvider,
 * filtered by name when the request gives one.
 */
using Octopus.Core.Infrastructure.FeatureToggles.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Infrastructure.FeatureToggles;

public class GetFeatureToggleConfigurationRequestHandler(IConfiguredFeatureToggleProvider configuredFeatureToggleProvider) : IHandleRequest<GetFeatureToggleConfigurationRequest, GetFeatureToggleConfigurationResponse>
{
    public async Task<GetFeatureToggleConfigurationResponse> Handle(GetFeatureToggleConfigurationRequest request, CancellationToken cancellationToken)
    {
        var featureToggles = await configuredFeatureToggleProvider.Get(cancellationToken);

        // A null or whitespace Name means no filter. Otherwise only toggles whose whole name
        // matches ordinally, ignoring case, are kept, so an unknown name yields an empty
        // collection.
        if (!string.IsNullOrWhiteSpace(request.Name))
            featureToggles = featureToggles.Where(f => request.Name.Equals(f.Name, StringComparison.OrdinalIgnoreCase)).ToArray();

        return new GetFeatureToggleConfigurationResponse(featureToggles);
    }
}
