/*
 * Gets a HelmFile asynchronously from a Helm endpoint, with cancellation.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Packages.Helm;

public interface IHelmEndpointProxy
{
    Task<HelmFile> GetHelmFile(CancellationToken cancellationToken);
}
