/*
 * Answers a request for the server configuration. It reads the one stored ServerConfiguration
 * document under its fixed singleton id, then returns it mapped to a resource inside the response.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Configuration.Server.MessageContracts;
using Octopus.Core.Mapping.Mappings.ServerConfigurationMappings;
using Octopus.Core.Model.Configuration.Server;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Configuration.Server
{
    public class GetServerConfigurationRequestHandler : IHandleRequest<GetServerConfigurationRequest, GetServerConfigurationResponse>
    {
        /// <summary>
        /// The store is read-only, so this handler can load the configuration document but has no
        /// means to change it.
        /// </summary>
        readonly IReadOnlyDocumentStore<ServerConfiguration, string> serverConfigurationStore;

        public GetServerConfigurationRequestHandler(IReadOnlyDocumentStore<ServerConfiguration, string> serverConfigurationStore)
        {
            this.serverConfigurationStore = serverConfigurationStore;
        }

        public async Task<GetServerConfigurationResponse> Handle(GetServerConfigurationRequest request, CancellationToken cancellationToken)
        {
            // The read is awaited first, and mapping works on the loaded document; the
            // cancellation token is passed straight to the store.
            return new GetServerConfigurationResponse((await serverConfigurationStore.GetAsync(ServerConfiguration.SingletonId, cancellationToken)).ToServerConfigurationResource());
        }
    }
}
