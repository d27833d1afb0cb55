/*
 * Exports one batch of events asynchronously and returns a bool.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.EventRetention
{
    public interface IEventRetention
    {
        public Task<bool> ExportBatch(CancellationToken cancellationToken);
    }
}
