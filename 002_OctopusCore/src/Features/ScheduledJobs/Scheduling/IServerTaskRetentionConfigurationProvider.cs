/*
 * Supplies the retention configuration for server tasks asynchronously, so callers await it and
 * can cancel the wait.
 */
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Configuration;

// ReSharper disable once CheckNamespace
namespace Octopus.Core.Features.ScheduledJobs.Scheduling;

[SuppressMessage("ReSharper", "MemberCanBePrivate.Global")]
public interface IServerTaskRetentionConfigurationProvider
{
    Task<ServerTaskRetentionConfiguration> GetConfiguration(CancellationToken cancellationToken);
}
