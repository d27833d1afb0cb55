/*
 * Answers a request for the features configuration by loading the single stored features document
 * through a read-only store and mapping it to its resource form for the response. No field of the
 * request is read, and nothing is written.
 */
using Serilog;
using System;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Configuration.FeaturesConfiguration.MessageContracts;
using Octopus.Core.Mapping.Mappings;
using Octopus.Core.Mapping.Mappings.FeaturesConfigurationMappings;
using Octopus.Core.Model.Features;
using Octopus.Core.Persistence;
using Octopus.Core.Validation;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Configuration.FeaturesConfiguration
{
    public class GetFeaturesConfigurationRequestHandler : IHandleRequest<GetFeaturesConfigurationRequest, GetFeaturesConfigurationResponse>
    {
        readonly IReadOnlyDocumentStore<Model.Features.FeaturesConfiguration, string> store;

        public GetFeaturesConfigurationRequestHandler(IReadOnlyDocumentStore<Model.Features.FeaturesConfiguration, string> store)
        {
            this.store = store;
        }

        public async Task<GetFeaturesConfigurationResponse> Handle(GetFeaturesConfigurationRequest request, CancellationToken cancellationToken)
        {
            // The key is the fixed SingletonId, so every request reads the same document that
            // UpdateFeaturesConfigurationCommandHandler writes.
            var featuresSettings = await store.GetAsync(Model.Features.FeaturesConfiguration.SingletonId, cancellationToken);
            return new(featuresSettings.ToFeaturesConfigurationResource());
        }
    }
}
