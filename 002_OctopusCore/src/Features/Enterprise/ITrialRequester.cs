/*
 * Contract for asynchronously requesting a trial at the given request URI.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Features.Enterprise;

public interface ITrialRequester
{
    Task RequestTrial(string requestUri, CancellationToken cancellationToken);
}
