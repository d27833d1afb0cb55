/*
 * Handles a create-proxy command. It allocates an ID from the proxy store, builds a Proxy from the
 * command's cleaned-up values, adds it to the store, publishes a creation domain event and returns
 * a resource mapped from the new proxy. The steps run in that order, so the event and the response
 * come only after Add completes.
 */
using Halibut.Transport.Proxy;
using Octopus.Core.Features.Proxies.Mapping;
using Octopus.Core.Features.Proxies.MessageContracts;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.Events;
using Octopus.Core.Persistence;
using Octopus.Data.Model;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Proxies
{
    public class CreateProxyCommandHandler: IHandleCommand<CreateProxyCommand, CreateProxyResponse>
    {
        readonly IDocumentStore<Proxy, string> proxyDocumentStore;
        readonly IDomainEventBroker domainEventBroker;

        public CreateProxyCommandHandler(IDocumentStore<Proxy, string> proxyDocumentStore, IDomainEventBroker domainEventBroker)
        {
            this.proxyDocumentStore = proxyDocumentStore;
            this.domainEventBroker = domainEventBroker;
        }

        public async Task<CreateProxyResponse> Handle(CreateProxyCommand command, CancellationToken cancellationToken)
        {
            var id = await proxyDocumentStore.AllocateId(cancellationToken);
            // A null or empty Host becomes string.Empty rather than null; any other value is
            // trimmed, so " proxy.local " becomes "proxy.local" and a whitespace-only host ends up
            // empty. The name on the next line follows the same rule.
            var host = !string.IsNullOrEmpty(command.Host) ? command.Host.Trim() : string.Empty;
            var name = !string.IsNullOrEmpty(command.Name) ? command.Name.Trim() : string.Empty;
            var proxy = new Proxy(command.SpaceId, id, name, host);
            proxy.ChangePort(command.Port);
            // The type is set to HTTP whatever the command holds, because the command supplies no
            // type.
            proxy.ChangeProxyType(ProxyType.HTTP);
            // When command.Password is null, both the HasValue flag and the converted value are
            // null; otherwise the flag passes through and the value is converted only when
            // NewValue is non-null.
            proxy.ChangeCredentials(command.Username, command.Password?.HasValue, command.Password?.NewValue?.ToSensitiveString());

            await proxyDocumentStore.Add(proxy, cancellationToken);

            // The event is built from the same instance that was just added, so it carries the
            // allocated ID.
            await domainEventBroker.Publish(new ProxyCreatedDomainEvent(proxy)
#pragma warning disable CS0618 // We need to pass along the cancellation token here regardless of depreciation so background commands can get cancelled.
                , cancellationToken);
#pragma warning restore CS0618

            return new CreateProxyResponse(proxy.ToProxyResource());
        }
    }
}
