/*
 * Fetches dynamic extension settings asynchronously from Octofront.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.DynamicExtensions
{
    public interface IDynamicExtensionsService
    {
        Task<DynamicExtensionsSettings> GetDynamicExtensionsSettingsFromOctofront(
            CancellationToken cancellationToken);
    }
}
