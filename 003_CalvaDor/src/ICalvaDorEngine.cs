/*
 * Declares the engine's lifecycle: an asynchronous Start in a given service mode and a synchronous
 * Stop.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core;

namespace CalvaDor
{
    public interface ICalvaDorEngine
    {
        Task Start(ServiceMode serviceMode, CancellationToken cancellationToken);
        void Stop();
    }
}
