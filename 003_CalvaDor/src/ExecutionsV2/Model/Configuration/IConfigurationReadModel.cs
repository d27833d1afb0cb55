/*
 * Provides the executions feature configuration asynchronously with cancellation, and the home
 * configuration synchronously.
 */
using System.Threading;
using System.Threading.Tasks;

namespace CalvaDor.ExecutionsV2.Model.Configuration;

public interface IConfigurationReadModel
{
    Task<ExecutionsFeatureConfiguration> GetFeatureConfiguration(CancellationToken cancellationToken);
    ExecutionsHomeConfiguration GetHomeConfiguration();
}
