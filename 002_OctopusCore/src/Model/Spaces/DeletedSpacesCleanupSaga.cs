/*
 * Tracks the cleanup of a batch of deleted spaces as a saga that handles one space at a time.
 * StartNew builds the saga and returns its first side effects: a cancel command delayed by one
 * hour and a cleanup command for the first pending space. Each CompleteSpaceCleanup moves a space
 * from SpacesToClean to SpacesCleaned, then either issues the next cleanup command or finishes.
 * Cancel only sets a flag, so it takes effect when the next completion arrives, and Complete then
 * reports the task as Cancelled rather than Success.
 */
using System.ComponentModel.DataAnnotations.Schema;
using NServiceBus;
using Octopus.Core.MessageContracts.ServiceBus;
using Octopus.Core.MessageContracts.ServiceBus.DeletedSpacesCleanup;
using Octopus.Data.Model;
using Octopus.Diagnostics;
using Octopus.ServiceBus.Abstractions;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Model.Spaces
{
    [Table("DeletedSpacesCleanupSaga")]
    public class DeletedSpacesCleanupSaga : Saga, IId<long>, ICanBePersisted
    {
        /// <summary>
        /// Leaves both space lists null, since only the other constructor initialises them.
        /// </summary>
        protected DeletedSpacesCleanupSaga() { }

        protected DeletedSpacesCleanupSaga(CorrelationId correlationId, IReadOnlyCollection<SpaceId> deletedSpaceIds) : base(correlationId)
        {
            // ToList copies the caller's collection, so later changes to that collection don't
            // reach the saga.
            SpacesToClean = deletedSpaceIds.ToList();
            SpacesCleaned = [];
        }

        public long Id { get; }

        public IReadOnlyList<SpaceId> SpacesToClean { get; private set; }
        public IReadOnlyList<SpaceId> SpacesCleaned { get; private set; }

        public DeletedSpacesCleanupState State { get; private set; }
        protected bool IsCanceled { get; private set; }

        public static StartDeletedSpacesCleanupSagaResult StartNew(CorrelationId correlationId, IReadOnlyCollection<SpaceId> deletedSpaceIds)
        {
            // Needed because CleanupNextSpace reads SpacesToClean[0], which would fail on an empty
            // list.
            if (deletedSpaceIds.Count == 0)
            {
                throw new ArgumentException("At least one space is required");
            }

            var saga = new DeletedSpacesCleanupSaga(correlationId, deletedSpaceIds);
            var taskDetails = saga.CreateTask();
            var scheduleCleanup = saga.ScheduleTimeout();
            var cleanupNextSpace = saga.CleanupNextSpace();

            // The task details travel beside the two commands, with the timeout first and the
            // first cleanup second.
            return new StartDeletedSpacesCleanupSagaResult(saga, [scheduleCleanup, cleanupNextSpace], taskDetails);
        }

        public SagaResult CompleteSpaceCleanup(SpaceId spaceId)
        {
            // An unknown or already completed space, such as one from a repeated completion
            // message, leaves the saga untouched.
            if (!SpacesToClean.Contains(spaceId))
            {
                return SagaResult.NoChange;
            }

            // Except also drops duplicates: with [A, B, A] pending, completing B leaves [A].
            SpacesToClean = SpacesToClean.Except([spaceId]).ToList();
            SpacesCleaned = SpacesCleaned.Append(spaceId).ToList();

            // With [A, B] pending, completing A leaves [B] and issues a cleanup for B, and
            // completing B then finishes. A cancel received earlier finishes the saga right after
            // the current space.
            if (SpacesToClean.Count == 0 || IsCanceled)
            {
                return Complete();
            }

            return new SagaResult(false, [CleanupNextSpace()]);
        }

        public SagaResult Cancel()
        {
            // Canceling a finished saga is ignored, and no command is issued either way.
            if (State != DeletedSpacesCleanupState.Complete)
            {
                IsCanceled = true;
            }
            return SagaResult.NoChange;
        }

        TaskDetails CreateTask()
        {
            string name = "DeleteSpaces";
            string description = "Clean up deleted spaces";
            // A null SpaceId leaves the task unbound to any single space.
            return new TaskDetails(CorrelationId, null, name, description);
        }

        private ICommand CleanupNextSpace()
        {
            return new CleanUpDeletedSpaceCommand(CorrelationId, SpacesToClean[0]);
        }

        private ICommand ScheduleTimeout()
        {
            return new DelayedCommand(new CancelDeletedSpaceCleanupCommand(CorrelationId), TimeSpan.FromHours(1));
        }

        SagaResult Complete()
        {
            State = DeletedSpacesCleanupState.Complete;
            var state = IsCanceled ? TaskState.Cancelled : TaskState.Success;
            return new SagaResult(true, [new UpdateTaskStateCommand(CorrelationId, state)]);
        }
    }

    public record StartDeletedSpacesCleanupSagaResult(DeletedSpacesCleanupSaga Saga, ICommand[] SideEffects, TaskDetails TaskDetails)
        : SagaResult(false, SideEffects);

    public record TaskDetails(CorrelationId CorrelationId, SpaceId SpaceId, string Name, string Description);
}
