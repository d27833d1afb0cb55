/*
 * Reads the singleton deprecations configuration and returns it as a resource, but only while the
 * deprecations configuration feature toggle is on. This handler only reads the store; changes go
 * through ModifyDeprecationsConfigurationCommandHandler, which makes the same toggle check.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Configuration.DeprecationsConfiguration.MessageContracts;
using Octopus.Core.Features.Deprecations;
using Octopus.Core.Mapping.Mappings.DeprecationsConfigurationMappings;
using Octopus.Core.Model.Deprecations;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Configuration.DeprecationsConfiguration;

public class GetDeprecationsConfigurationRequestHandler : IHandleRequest<GetDeprecationsConfigurationRequest, GetDeprecationsConfigurationResponse>
{
    private readonly IReadOnlyDocumentStore<Model.Deprecations.DeprecationsConfiguration, string> store;
    private readonly DeprecationsConfigurationFeatureToggle featureToggle;

    public GetDeprecationsConfigurationRequestHandler(
        IReadOnlyDocumentStore<Model.Deprecations.DeprecationsConfiguration, string> store,
        DeprecationsConfigurationFeatureToggle featureToggle)
    {
        this.store = store;
        this.featureToggle = featureToggle;
    }

    public async Task<GetDeprecationsConfigurationResponse> Handle(GetDeprecationsConfigurationRequest request, CancellationToken cancellationToken)
    {
        // The toggle is checked before the store is touched, so when it is disabled the call fails
        // with InvalidOperationException and no read happens.
        if (!featureToggle.IsEnabled)
        {
            throw new InvalidOperationException("Deprecations configuration feature is not enabled.");
        }

        // There is one configuration document, always fetched under SingletonId.
        var config = await store.GetAsync(Model.Deprecations.DeprecationsConfiguration.SingletonId, cancellationToken);
        return new GetDeprecationsConfigurationResponse(config.ToDeprecationsConfigurationResource());
    }
}
