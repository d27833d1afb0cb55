/*
 * Handles a delete command for a feature toggle. It loads the project named by the command and the
 * toggle itself. If the toggle's project id differs from the loaded project's id, it throws a
 * DomainException. Otherwise it removes the toggle from its document store and then publishes a
 * FeatureDeletedEvent through the mediator. The event is published only after removal completes,
 * so subscribers run once the toggle is gone.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.FeatureToggles;
using CalvaDor.MessageContracts.Features.FeatureToggles.Events;

#nullable enable

namespace Octopus.Core.Features.FeatureToggles
{
    public class DeleteFeatureToggleCommandHandler : IHandleCommand<DeleteFeatureToggleCommand, DeleteFeatureToggleResponse>
    {
        readonly IDocumentStore<Model.FeatureToggles.FeatureToggle, FeatureToggleId> featureDocumentStore;
        readonly IDocumentStore<Model.Projects.Project, string> projectDocumentStore;
        readonly IMediator mediator;

        public DeleteFeatureToggleCommandHandler(IDocumentStore<Model.FeatureToggles.FeatureToggle, FeatureToggleId> featureDocumentStore,
                                                 IDocumentStore<Model.Projects.Project, string> projectDocumentStore,
                                                 IMediator mediator)
        {
            this.featureDocumentStore = featureDocumentStore;
            this.projectDocumentStore = projectDocumentStore;
            this.mediator = mediator;
        }

        public async Task<DeleteFeatureToggleResponse> Handle(DeleteFeatureToggleCommand command, CancellationToken cancellationToken)
        {
            var project = await projectDocumentStore.GetAsync(command.ProjectId.Value, cancellationToken);
            var featureToggle = await featureDocumentStore.GetAsync(command.Id, cancellationToken);

            // This check stops a toggle from being deleted under another project's id. For
            // example, a toggle owned by Projects-2 requested with ProjectId Projects-1 throws
            // here, before anything is removed or published.
            if (project.Id != featureToggle.ProjectId.Value)
                throw new DomainException($"Feature toggle {command.Id} does not belong to project {command.ProjectId}.");

            await featureDocumentStore.Remove(featureToggle, cancellationToken);

            await mediator.Publish(new FeatureDeletedEvent(featureToggle.SpaceId,
                                                           featureToggle.Id,
                                                           featureToggle.ProjectId), cancellationToken);

            // The response carries no data; success is signalled by returning without an
            // exception.
            return new();
        }
    }
}
