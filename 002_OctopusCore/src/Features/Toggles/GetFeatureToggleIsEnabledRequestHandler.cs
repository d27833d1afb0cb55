/*
 * Answers whether a feature toggle is on for a given space, project, environment and tenant. It
 * finds the toggle by space, project and slug, treats a missing toggle as off, and otherwise lets
 * the toggle's own Evaluate method decide.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.FeatureToggles;
using Microsoft.EntityFrameworkCore;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Toggles;

namespace Octopus.Core.Features.Toggles;

public class GetFeatureToggleIsEnabledRequestHandler : IHandleRequest<GetFeatureToggleIsEnabledRequest, GetFeatureToggleIsEnabledResponse>
{
    readonly IReadOnlyDocumentStore<Model.Toggles.FeatureToggle, FeatureToggleId> toggleDocumentStore;
    
    public GetFeatureToggleIsEnabledRequestHandler(IReadOnlyDocumentStore<Model.Toggles.FeatureToggle, FeatureToggleId> toggleDocumentStore)
    {
        this.toggleDocumentStore = toggleDocumentStore;
    }

    public async Task<GetFeatureToggleIsEnabledResponse> Handle(GetFeatureToggleIsEnabledRequest request, CancellationToken cancellationToken)
    {
        // All three keys must match; SingleOrDefaultAsync returns null when no row matches and
        // throws if more than one does.
        var existingToggle = await toggleDocumentStore.Query()
            .Where(x => x.SpaceId == request.SpaceId && x.ProjectId == request.ProjectId &&
                        x.Slug == request.Slug)
            .SingleOrDefaultAsync(cancellationToken);

        // An unknown slug answers false rather than failing, so callers need not create a toggle
        // before asking about it.
        if (existingToggle == null)
            return new GetFeatureToggleIsEnabledResponse(false);
        
        // The environment and tenant are used only here, after the toggle is found, so they decide
        // the answer but not which toggle is read.
        return new GetFeatureToggleIsEnabledResponse(existingToggle.Evaluate(request.DeploymentEnvironmentId, request.TenantId));
    }
}
