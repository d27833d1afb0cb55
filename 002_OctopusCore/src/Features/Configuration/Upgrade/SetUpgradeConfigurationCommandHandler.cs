/*
 * Stores new upgrade settings. The singleton upgrade document is loaded, and its checking flag,
 * statistics flag and notification mode are changed in that order. The document is then saved, and
 * the saved object is mapped into the response.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Configuration.UpgradeCheck;
using Octopus.Core.Features.Configuration.Upgrade.MessageContracts;
using Octopus.Core.Model.Configuration.Upgrade;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Configuration.Upgrade;

class SetUpgradeConfigurationCommandHandler(
    IDocumentStore<UpgradeConfiguration, string> configurationDocumentStore)
    : IHandleCommand<SetUpgradeConfigurationCommand, SetUpgradeConfigurationResponse>
{
    public async Task<SetUpgradeConfigurationResponse> Handle(SetUpgradeConfigurationCommand command, CancellationToken cancellationToken)
    {
        var configuration = await configurationDocumentStore.GetAsync(UpgradeConfiguration.SingletonId, cancellationToken);
        configuration.ChangeAllowChecking(command.AllowChecking);
        configuration.ChangeIncludeStatistics(command.IncludeStatistics);
        configuration.ChangeNotificationMode(command.NotificationMode);
        await configurationDocumentStore.Update(configuration, cancellationToken);

        // Mapped from the in-memory object passed to Update rather than re-read, unlike the
        // telemetry modify handler.
        return new SetUpgradeConfigurationResponse(configuration.ToUpgradeConfigurationResource());
    }
}
