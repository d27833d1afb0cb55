/*
 * Maintenance configuration document store that also reads, asynchronously, whether maintenance
 * mode is on.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Maintenance;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;

namespace Octopus.Core.Features.Maintenance;

public interface IMaintenanceConfigurationStore : IConfigurationDocumentStore<MaintenanceConfiguration>
{
    Task<bool> GetIsInMaintenanceMode(CancellationToken cancellationToken);
}
