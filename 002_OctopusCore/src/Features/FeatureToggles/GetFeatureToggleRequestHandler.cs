/*
 * Fetches one feature toggle by space, project and slug and converts it into a
 * FeatureToggleResource. The project is looked up first, so an unknown project id raises
 * EntityNotFoundException before the toggle store is queried.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.FeatureToggles;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.FeatureToggles;

namespace Octopus.Core.Features.FeatureToggles;

public class GetFeatureToggleRequestHandler : IHandleRequest<GetFeatureToggleRequest, FeatureToggleResource>
{
    private readonly IReadOnlyDocumentStore<FeatureToggle, FeatureToggleId> toggleDocumentStore;
    private readonly IReadOnlyDocumentStore<Project, string> projectStore;
    private readonly ICreateFeatureToggleResourceFromFeatureToggle resourceCreator;

    public GetFeatureToggleRequestHandler(IReadOnlyDocumentStore<FeatureToggle, FeatureToggleId> toggleDocumentStore,
                                          IReadOnlyDocumentStore<Project, string> projectStore,
                                          ICreateFeatureToggleResourceFromFeatureToggle resourceCreator)
    {
        this.toggleDocumentStore = toggleDocumentStore;
        this.projectStore = projectStore;
        this.resourceCreator = resourceCreator;
    }

    public async Task<FeatureToggleResource> Handle(GetFeatureToggleRequest request, CancellationToken cancellationToken)
    {
        // The project itself is discarded; only whether it exists matters here.
        _ = await projectStore.GetAsync(request.ProjectId.Value, cancellationToken) ?? throw new EntityNotFoundException();

        // All three keys must match, so a toggle with the same slug in another project or space is
        // not returned; the result is null when nothing matches.
        var featureToggle = await toggleDocumentStore.Query()
            .SingleOrDefaultAsync(x => x.SpaceId == request.SpaceId &&
                                       x.ProjectId == request.ProjectId &&
                                       x.Slug == request.Slug,
                                  cancellationToken);

        // The null result from the query reaches MustExist here, before the resource creator is
        // called.
        featureToggle.MustExist();

        return resourceCreator.Create(featureToggle);
    }
}
