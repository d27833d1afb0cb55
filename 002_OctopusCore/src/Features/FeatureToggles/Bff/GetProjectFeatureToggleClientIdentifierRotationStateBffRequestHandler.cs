/*
 * Reads one project from the read-only project store and returns its feature toggle client
 * identifier rotation state as a string. Only the request's ProjectId is used for the lookup; its
 * SpaceId plays no part here.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.FeatureToggles.Bff.MessageContracts;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.FeatureToggles.Bff;

public class GetProjectFeatureToggleClientIdentifierRotationStateBffRequestHandler : IHandleRequest<GetProjectFeatureToggleClientIdentifierRotationStateBffRequest, GetProjectFeatureToggleClientIdentifierRotationStateBffResponse>
{
    readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;

    public GetProjectFeatureToggleClientIdentifierRotationStateBffRequestHandler(IReadOnlyDocumentStore<Project, string> projectDocumentStore)
    {
        this.projectDocumentStore = projectDocumentStore;
    }

    public async Task<GetProjectFeatureToggleClientIdentifierRotationStateBffResponse> Handle(GetProjectFeatureToggleClientIdentifierRotationStateBffRequest request, CancellationToken cancellationToken)
    {
        // Uses the underlying string of the project ID tiny type as the document key. The
        // cancellation token is passed through to the store.
        var project = await projectDocumentStore.GetAsync(request.ProjectId.Value, cancellationToken);

        return new GetProjectFeatureToggleClientIdentifierRotationStateBffResponse(project.GetFeatureToggleClientIdentifierRotationState());
    }
}
