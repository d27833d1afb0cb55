/*
 * Gives typed access to the singleton maintenance configuration document through the configuration
 * store base class. Its GetIsInMaintenanceMode method reads just the maintenance flag.
 */
using Octopus.Core.Model.Maintenance;
using Octopus.Data.Storage.Configuration;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;

namespace Octopus.Core.Features.Maintenance;

public class MaintenanceConfigurationStore : ConfigurationDocumentStore<MaintenanceConfiguration>, IMaintenanceConfigurationStore
{
    public MaintenanceConfigurationStore(IConfigurationStore configurationStore) : base(configurationStore)
    {
    }

    /// <summary>
    /// Points the base store at the single configuration record.
    /// </summary>
    public override string Id => MaintenanceConfiguration.SingletonId;

    public async Task<bool> GetIsInMaintenanceMode(CancellationToken cancellationToken)
    {
        // Reads one property through the base accessor instead of mapping a full resource.
        return await GetPropertyAsync(c => c.IsInMaintenanceMode, cancellationToken);
    }
}
