/*
 * Converts ServerTask items into ServerStatusServerTask items one at a time through Create, with a
 * default CreateMany that streams the converted items from a sequence.
 */
using System.Runtime.CompilerServices;
using Octopus.Core.Model.ServerTasks;

namespace Octopus.Core.Orchestration
{
    public interface ICreateServerStatusServerTaskFromServerTask
    {
        Task<ServerStatusServerTask> Create(ServerTask source, CancellationToken cancellationToken);

        public async IAsyncEnumerable<ServerStatusServerTask> CreateMany(IEnumerable<ServerTask> sources, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            var me = this;
            await foreach (var source in sources.ToAsyncEnumerable().WithCancellation(cancellationToken))
            {
                // Each Create is awaited before the next item is taken, so results come out in
                // source order, and the same token is given to both the enumeration and every
                // Create call.
                yield return await me.Create(source, cancellationToken);
            }
        }
    }
}
