/*
 * Handles a delete-proxy command. It loads the proxy by ID, removes it from the proxy store, then
 * clears the proxy from each deployment target and worker whose endpoint references it, and
 * finally publishes a deletion event with the proxy's space and ID. A shared static helper is
 * generic over machine stores, so the same load, filter and update pass runs once per store. The
 * related machines are updated only after the proxy itself has been removed.
 */
using Octopus.Core.Features.Proxies.MessageContracts;
using Octopus.Core.Features.RelatedDocuments;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Machines.Events;
using Octopus.Core.Model.Machines.Workers;
using Octopus.Core.Persistence;
using Octopus.Data.Model;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Proxies;

namespace Octopus.Core.Features.Proxies
{
    public class DeleteProxyCommandHandler: IHandleCommand<DeleteProxyCommand, DeleteProxyResponse>
    {
        readonly IDocumentStore<Proxy, string> proxyDocumentStore;
        readonly IDocumentStore<DeploymentTarget, string> deploymentTargetStore;
        readonly IDocumentStore<Worker, string> workerStore;
        readonly IDomainEventBroker domainEventBroker;
        readonly IEndpointService endpointService;
        readonly IRelatedDocumentLoader relatedDocumentLoader;

        public DeleteProxyCommandHandler(
            IDocumentStore<Proxy, string> proxyDocumentStore,
            IDocumentStore<DeploymentTarget, string> deploymentTargetStore,
            IDocumentStore<Worker, string> workerStore,
            IDomainEventBroker domainEventBroker,
            IEndpointService endpointService,
            IRelatedDocumentLoader relatedDocumentLoader)
        {
            this.proxyDocumentStore = proxyDocumentStore;
            this.deploymentTargetStore = deploymentTargetStore;
            this.workerStore = workerStore;
            this.domainEventBroker = domainEventBroker;
            this.endpointService = endpointService;
            this.relatedDocumentLoader = relatedDocumentLoader;
        }

        public async Task<DeleteProxyResponse> Handle(DeleteProxyCommand command, CancellationToken cancellationToken)
        {
            // Value unwraps the typed ID into the string key that the proxy store is declared
            // with.
            var proxy = await proxyDocumentStore.GetAsync(command.Id.Value, cancellationToken);
            await proxyDocumentStore.Remove(proxy, cancellationToken, true);

            await RemoveProxyFromMachinesUsingIt(proxy, cancellationToken);

            await domainEventBroker.Publish(new ProxyDeletedDomainEvent(proxy.SpaceId, proxy.Id.ToProxyId()), cancellationToken);

            return new DeleteProxyResponse();
        }

        /// <summary>
        /// Deployment targets are cleared before workers, and each pass is awaited before the next
        /// one starts.
        /// </summary>
        async Task RemoveProxyFromMachinesUsingIt(IId proxy, CancellationToken cancellationToken)
        {
            await RemoveProxyFromMachinesUsingIt(proxy, deploymentTargetStore, endpointService, relatedDocumentLoader, cancellationToken);
            await RemoveProxyFromMachinesUsingIt(proxy, workerStore, endpointService, relatedDocumentLoader, cancellationToken);
        }

        /// <summary>
        /// The helper takes its dependencies as parameters rather than reading instance fields. The
        /// constraint requires a Machine with a string ID, which gives access to Endpoint and lets
        /// the document go back to a store keyed by string.
        /// </summary>
        internal static async Task RemoveProxyFromMachinesUsingIt<TDocument>(IId proxy, IDocumentStore<TDocument, string> store, IEndpointService endpointService, IRelatedDocumentLoader relatedDocumentLoader, CancellationToken cancellationToken)
            where TDocument : Machine, IId<string>

        {
            // Get all machines that reference the proxy
            var documentsUsingProxy = await relatedDocumentLoader
                .Load<TDocument, string, Proxy, string>(store.AsUserWithAllPermissions(), [proxy.Id], cancellationToken);

            // The filter keeps documents whose endpoint yields a proxy ID. The ID itself is
            // discarded; which proxy the document references was already settled by the
            // related-document load.
            var documentsToUpdate = documentsUsingProxy.Where(x => endpointService.TryGetProxyId(x.Endpoint, out _));
            foreach (var document in documentsToUpdate)
            {
                // Remove the proxy from the machine
                endpointService.RemoveProxy(document.Endpoint);
                // Update persists the endpoint change that RemoveProxy made just above. Documents
                // are written one at a time, each awaited, while the lazy filter is enumerated
                // once by the loop.
                await store.Update(document, cancellationToken);
            }
        }
    }
}
