/*
 * Deletes a release by id. The release is loaded from the document store and removed there, and an
 * empty response is returned.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Releases.MessageContracts;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Releases;
using Octopus.Core.Persistence;
using Octopus.Core.Util;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Releases
{
    public class DeleteReleaseByIdCommandHandler : IHandleCommand<DeleteReleaseByIdCommand, DeleteReleaseByIdResponse>
    {
        private readonly IDocumentStore<Model.Projects.Release, CalvaDor.MessageContracts.Features.Projects.Releases.ReleaseId> releaseStore;
        private readonly IDomainEventBroker domainEventBroker;
        public DeleteReleaseByIdCommandHandler(IDocumentStore<Model.Projects.Release, CalvaDor.MessageContracts.Features.Projects.Releases.ReleaseId> releaseStore, IDomainEventBroker domainEventBroker)
        {
            this.releaseStore = releaseStore;
            this.domainEventBroker = domainEventBroker;
        }

        public async Task<DeleteReleaseByIdResponse> Handle(DeleteReleaseByIdCommand command, CancellationToken cancellationToken)
        {
            // Remove takes the loaded entity rather than an id, so the release must be fetched
            // first. Whatever GetAsync does for an unknown id happens before any removal is
            // attempted.
            var release = await releaseStore.GetAsync(command.Id, cancellationToken).ConfigureAwait(false);
            await releaseStore.Remove(release, cancellationToken).ConfigureAwait(false);
            return new DeleteReleaseByIdResponse();
        }
    }
}
