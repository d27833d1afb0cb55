/*
 * Updates an existing proxy. Handle loads it, applies the command's host, name, port and
 * credentials, and sets the type to HTTP. It then saves the proxy, publishes a modified domain
 * event and returns the updated resource.
 */
using Octopus.Core.Features.Proxies.Mapping;
using Octopus.Core.Features.Proxies.MessageContracts;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.Events;
using Octopus.Core.Persistence;
using Octopus.Data.Model;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Proxies;

public class ModifyProxyCommandHandler : IHandleCommand<ModifyProxyCommand, ModifyProxyResponse>
{
    readonly IDocumentStore<Proxy, string> proxyDocumentStore;
    readonly IDomainEventBroker domainEventBroker;

    public ModifyProxyCommandHandler(IDocumentStore<Proxy, string> proxyDocumentStore, IDomainEventBroker domainEventBroker)
    {
        this.proxyDocumentStore = proxyDocumentStore;
        this.domainEventBroker = domainEventBroker;
    }

    public async Task<ModifyProxyResponse> Handle(ModifyProxyCommand command, CancellationToken cancellationToken)
    {
        var proxy = await proxyDocumentStore.GetAsync(command.Id.Value, cancellationToken);
        // A null host or name is replaced by an empty string before it is applied.
        proxy.ChangeHost(command.Host ?? string.Empty);
        proxy.ChangeName(command.Name ?? string.Empty);
        proxy.ChangePort(command.Port);
        proxy.ChangeProxyType(Halibut.Transport.Proxy.ProxyType.HTTP);
        // When Password is null, both the has-value flag and the new value passed here are null.
        // Otherwise NewValue, if present, is converted to a sensitive string.
        proxy.ChangeCredentials(command.Username, command.Password?.HasValue, command.Password?.NewValue?.ToSensitiveString());
        await proxyDocumentStore.Update(proxy, cancellationToken);

        // Published only after Update has completed, carrying the updated proxy.
        await domainEventBroker.Publish(new ProxyModifiedDomainEvent(proxy), cancellationToken);

        return new ModifyProxyResponse(proxy.ToProxyResource());
    }
}
