/*
 * Asynchronously fetches the array of configured feature toggles.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Infrastructure.FeatureToggles
{
    public interface IConfiguredFeatureToggleProvider
    {
        Task<ConfiguredFeatureToggle[]> Get(CancellationToken cancellationToken);
    }
}
