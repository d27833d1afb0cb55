/*
 * Lazily provided value, obtained through an asynchronous call that can be cancelled.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.ExecutionsV2.Infrastructure
{
    public interface IAsyncLazy<T>
    {
        Task<T> Value(CancellationToken cancellationToken);
    }
}
