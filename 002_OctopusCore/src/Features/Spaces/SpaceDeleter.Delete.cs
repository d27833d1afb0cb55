using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Spaces.Events;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Spaces;
using Octopus.Core.RelationalStorage;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Shared.Util;

namespace Octopus.Core.Features.Spaces
{
    using Octopus.Core.Extensions; // inside the namespace, so its query wrappers win over the EF ones of the same names

    public partial class SpaceDeleter
    {
        static readonly ServerTaskState[] RunningTaskStates = { ServerTaskState.Executing, ServerTaskState.Cancelling };

        /// <summary>
        /// Tombstones the space: the space row is replaced by a DeletedSpace record, from which the
        /// queued delete-space task later removes the space's data.
        /// </summary>
        async Task Delete(SpaceId spaceId, IOctopusQueryExecutor executor, CancellationToken cancellationToken)
        {
            var space = await executor.LoadRequiredAsync<Space>(spaceId.Value, cancellationToken);

            // The count covers all spaces regardless of the caller's view, so the server always
            // keeps at least one space.
            if (await executor.AsUserWithAllPermissions().Query<Space>().CountAsync(cancellationToken) == 1)
                throw new DomainException("Cannot delete the last space. There must always be at least one space.");

            if (space.IsDefault)
                throw new DomainException("Cannot delete default space. You need to first change the default space.");

            if (!space.TaskQueueStopped)
                throw new DomainException("Cannot delete a space with an active task queue.");

            if (await executor.AsUserWithAllPermissions().ForSpace(spaceId).Query<ServerTask>().Where(t => RunningTaskStates.Contains(t.State)).AnyAsync(cancellationToken))
                throw new DomainException("Cannot delete a space which contains running tasks. Wait for the tasks to complete or cancel them.");

            // The event is a system event because the space's own audit events are removed with it.
            await eventStore.StoreAsync(
                Event.Build(EventCategory.Deleted)
                    .Append(space.GetType().DisplayName())
                    .Append(" ")
                    .AppendReference(space.Name, space.Id)
                    .Append(" was deleted. Excluding audit events."), cancellationToken);

            await executor.AsSystemRunner().InsertAsync(DeletedSpace.CreateFromSpace(space), cancellationToken);
            executor.AsUserWithAllPermissions().Delete(space);

            await domainEventBroker.Publish(new SpaceDeletedDomainEvent(spaceId), cancellationToken);
        }
    }
}
