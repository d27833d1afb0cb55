/*
 * Sets the server URI through a dedicated writeable store, then reads the server configuration
 * document by its singleton Id and maps it to the response resource. Two stores are injected: one
 * is used only to write and the other only to read. The response reflects whatever the document
 * store returns after the write call completes, not the command value directly.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Configuration;
using Octopus.Core.Features.Configuration.Server.MessageContracts;
using Octopus.Core.Mapping.Mappings.ServerConfigurationMappings;
using Octopus.Core.Model.Configuration.Server;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Configuration.Server
{
    public class SetServerConfigurationCommandHandler : IHandleCommand<SetServerConfigurationCommand, SetServerConfigurationResponse>
    {
        readonly IWriteableServerConfigurationStore writeableServerConfigurationStore;
        readonly IDocumentStore<ServerConfiguration, string> serverConfigurationStore;

        public SetServerConfigurationCommandHandler(
            IWriteableServerConfigurationStore writeableServerConfigurationStore,
            IDocumentStore<ServerConfiguration, string> serverConfigurationStore)
        {
            this.writeableServerConfigurationStore = writeableServerConfigurationStore;
            this.serverConfigurationStore = serverConfigurationStore;
        }

        public async Task<SetServerConfigurationResponse> Handle(SetServerConfigurationCommand command, CancellationToken cancellationToken)
        {
            // This write is a synchronous call and receives no cancellation token, so cancellation
            // can only take effect during the read that follows.
            writeableServerConfigurationStore.SetServerUri(command.ServerUri);
            // The read comes after the write, so the resource is taken from stored state at that
            // point rather than echoed from the command.
            var serverConfiguration = await serverConfigurationStore.GetAsync(ServerConfiguration.SingletonId, cancellationToken);
            return new SetServerConfigurationResponse(serverConfiguration.ToServerConfigurationResource());
        }
    }
}
