/*
 * Reads the upgrade configuration singleton and returns it as a resource. No check or default is
 * applied, so the response is exactly the stored state.
 */
using Octopus.Core.Configuration.UpgradeCheck;
using Octopus.Core.Features.Configuration.Upgrade.MessageContracts;
using Octopus.Core.Model.Configuration.Upgrade;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Configuration.Upgrade;

class GetUpgradeConfigurationRequestHandler(
    IReadOnlyDocumentStore<UpgradeConfiguration, string> configurationDocumentStore)
    : IHandleRequest<GetUpgradeConfigurationRequest, GetUpgradeConfigurationResponse>
{
    public async Task<GetUpgradeConfigurationResponse> Handle(GetUpgradeConfigurationRequest request, CancellationToken cancellationToken)
    {
        // The document id comes from UpgradeConfiguration.SingletonId, the same id
        // SetUpgradeConfigurationCommandHandler updates.
        return new GetUpgradeConfigurationResponse((await configurationDocumentStore.GetAsync(UpgradeConfiguration.SingletonId, cancellationToken)).ToUpgradeConfigurationResource());
    }
}
