/*
 * Answers a request for the Let's Encrypt settings by loading the single LetsEncryptConfiguration
 * document and mapping it to a LetsEncryptConfigurationResource wrapped in a response. When the
 * application runs in a container, the handler refuses with a DomainException before touching the
 * store.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.LetsEncrypt.MessageContracts;
using Octopus.Core.Mapping.Mappings;
using Octopus.Core.Mapping.Mappings.LetsEncryptConfigurationMappings;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.LetsEncrypt;
using Octopus.Core.Persistence;
using Octopus.Core.Properties;
using CalvaDor.Extensibility.Mediator;
using Octopus.Shared.Links;

namespace Octopus.Core.Features.LetsEncrypt
{
    public class GetLetsEncryptConfigurationRequestHandler : IHandleRequest<GetLetsEncryptConfigurationRequest,
        GetLetsEncryptConfigurationResponse>
    {
        private readonly IReadOnlyDocumentStore<LetsEncryptConfiguration, string> letsEncryptConfigurationStore;

        public GetLetsEncryptConfigurationRequestHandler(IReadOnlyDocumentStore<LetsEncryptConfiguration, string> letsEncryptConfigurationStore)
        {
            this.letsEncryptConfigurationStore = letsEncryptConfigurationStore;
        }

        public async Task<GetLetsEncryptConfigurationResponse> Handle(GetLetsEncryptConfigurationRequest request, CancellationToken cancellationToken)
        {
            // Checked first, so a container deployment never reads the configuration; the message
            // carries a help link built from the named link key.
            if (OctopusApplication.IsRunningInContainer)
                throw new DomainException($"Let's Encrypt is not supported for CalvaDor running in containers. {OctoLink.Create("LetsEncryptIntegration")}");

            // Only one configuration document is read, fetched by its fixed SingletonId.
            return new GetLetsEncryptConfigurationResponse((await letsEncryptConfigurationStore.GetAsync(
                    LetsEncryptConfiguration.SingletonId,
                    cancellationToken))
                .ToLetsEncryptConfigurationResource());
        }
    }
}
