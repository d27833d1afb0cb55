/*
 * Returns the stored Git persistence settings of the Platform Hub connection, mapped to a resource
 * for the client. Handle reads the Platform Hub feature toggles first and loads the settings from
 * the connection configuration store only when they allow it.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Projects.Mapping;
using Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Configuration.PlatformHubConnection;
using Octopus.Core.Features.PlatformHub;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.ProcessTemplates.Bff;

public class GetPlatformHubConnectionBffRequestHandler(
    IPlatformHubConnectionConfigurationStore platformHubConnectionConfigurationDocumentStore,
    PlatformHubFeatureTogglesProvider platformHubFeatureTogglesProvider)
    : IHandleRequest<GetPlatformHubConnectionBffRequest, GetPlatformHubConnectionBffResponse>
{
    public async Task<GetPlatformHubConnectionBffResponse> Handle(GetPlatformHubConnectionBffRequest request, CancellationToken cancellationToken)
    {
        var featureToggles = await platformHubFeatureTogglesProvider.Get(cancellationToken);
        // When Platform Hub is disabled, the request fails with EntityNotFoundException instead of
        // returning the settings.
        if (!featureToggles.Enabled)
        {
            throw new EntityNotFoundException();
        }

        var settings = await platformHubConnectionConfigurationDocumentStore.GetPersistenceSettingsAsync(cancellationToken);
        return new GetPlatformHubConnectionBffResponse(settings.ToGitPersistenceSettingsResource());
    }
}
