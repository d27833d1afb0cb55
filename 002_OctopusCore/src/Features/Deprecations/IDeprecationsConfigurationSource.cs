/*
 * Supplies the DeprecationsConfiguration through one asynchronous, cancellable call; where it
 * comes from is left to the implementation.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Deprecations;

namespace Octopus.Core.Features.Deprecations
{
    public interface IDeprecationsConfigurationSource
    {
        Task<DeprecationsConfiguration> GetDeprecationsConfiguration(CancellationToken cancellationToken);
    }
}
