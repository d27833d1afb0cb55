/*
 * Records, asynchronously, one usage of the deprecation identified by a DeprecationUsageId.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Deprecations;

namespace Octopus.Core.Features.Deprecations
{
    public interface IDeprecationUsageTracker
    {
        Task TrackUsage(DeprecationUsageId id, CancellationToken cancellationToken);
    }
}
