/*
 * Applies a retention policy to one deployment target as a step execution that can finish at once
 * or stay running while it waits for service bus events. Start first checks a feature toggle: when
 * it is off, the FrozenRetentionPolicyCleaner does the whole job. Otherwise, targets other than
 * offline drops go to RetentionPolicyCleaner.CleanDeploymentTarget, and their result arrives as a
 * cleaned or cleaning-failed event. An offline drop target runs on the server in stages: resolve
 * the project executions directory, read the journal, choose deployments to delete, delete their
 * drop locations, then remove their journal entries. Each stage can pause for an event, so the
 * properties carry its progress between handler calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NServiceBus;
using Octopus.Common.MessageContracts.ServiceBus;
using Octopus.Core.ExecutionsV2.Machines.Endpoints;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.OfflineDrop;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.UnresponsiveExecutions;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.Orchestration.Targets.OfflineDrop;
using CalvaDor.Orchestration.Targets.OfflineDrop.Journal;

namespace CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep
{
    public class RetentionPolicyExecution : CompletableGenericExecution<RetentionPolicyExecutionProps>
    {
        /// <summary>
        /// Both lists start empty and the directory is an empty string, so later handlers can add,
        /// remove and count without null checks.
        /// </summary>
        public RetentionPolicyExecution(RetentionPolicyExecutionId id)
        {
            Id = id;
            DeploymentIdsToDelete = [];
            DropLocationsToDelete = [];
            ProjectExecutionsDirectory = string.Empty; // Populated when we enter the action which gets the journal entries.
        }

        public RetentionPolicyExecutionId Id { get; private set; }
        public byte[] DataVersion { get; private set; }

        // Used to keep track as we are deleting drop locations and getting responses.
        public List<string> DeploymentIdsToDelete { get; private set; }

        /// <summary>
        /// Holds the drop locations whose delete request has been sent but not yet answered. Each
        /// success or failure event removes its entry, and an empty list means every request has
        /// been answered.
        /// </summary>
        public List<string> DropLocationsToDelete { get; private set; }
        public string ProjectExecutionsDirectory { get; private set; }
        /// <summary>
        /// Holds only the first deletion failure. Later failures are logged but never replace it.
        /// </summary>
        public KnownExecutionError? FirstOfflineDropDeletionError { get; private set; }

        public static RetentionPolicyExecution Create()
        {
            return new RetentionPolicyExecution(new RetentionPolicyExecutionId());
        }

        /// <summary>
        /// The toggle is checked before anything else. While it is disabled, neither the offline
        /// drop stages nor RetentionPolicyCleaner are used.
        /// </summary>
        protected override async Task<ExecutionOutcome> StartInternal(RetentionPolicyExecutionProps props, IExecutionCancellation executionCancellation)
        {
            if (!await props.ExecutionFeatureToggles.UseCommonOfflineDropFeatureToggle.IsEnabled(executionCancellation.OperationCancellationToken))
            {
                return await FrozenStartInterval(props, executionCancellation);
            }

            var taskLog = props.TaskLog;

            if (props.DeploymentTarget.Endpoint is ExecutionsOfflineDropEndpoint offlineDropEndpoint)
            {
                // Offline drops are unique scenario where all the work is run on the server.
                // The server must clean the deployment targets as it must also clean up the source files in the dropped location.
                return CleanOfflineDropTarget(props, offlineDropEndpoint, taskLog, executionCancellation);
            }

            // The cleaner's outcome is returned as it is. When it keeps the execution running,
            // HandleInternal finishes it on a DeploymentTargetCleaned or
            // DeploymentTargetCleaningFailed event that carries this Id.
            return await props.RetentionPolicyCleaner.CleanDeploymentTarget(props.ProcessExecutionId, props.StepExecutionId, Id, props.DeploymentTarget, props.RetentionPolicySet, props.RetentionPeriodUnit, props.RetentionPeriodQuantityToKeep, taskLog, executionCancellation);
        }

        /// <summary>
        /// Logs to a task log created for ChildBlockCorrelationId rather than to props.TaskLog. The
        /// offline drop case is handled by one call that returns an outcome directly, without
        /// touching the journal state kept on this execution.
        /// </summary>
        private async Task<ExecutionOutcome> FrozenStartInterval(RetentionPolicyExecutionProps props, IExecutionCancellation executionCancellation)
        {
            var taskLog = props.TaskLogFactory.Create(props.ChildBlockCorrelationId);

            if (props.DeploymentTarget.Endpoint is ExecutionsOfflineDropEndpoint offlineDropEndpoint)
            {
                var targetManifest = props.ExecutionPlan.Manifest.GetTargetManifest(null, props.DeploymentTarget, null, props.TagTesterFactory);
                return props.FrozenRetentionPolicyCleaner.CleanOfflineDropTarget(props.DeploymentTarget.Id, offlineDropEndpoint, props.RetentionPolicySet, props.RetentionPeriodUnit, props.RetentionPeriodQuantityToKeep, targetManifest, taskLog, executionCancellation);
            }

            return await props.FrozenRetentionPolicyCleaner.CleanDeploymentTarget(props.ProcessExecutionId, props.StepExecutionId, Id, props.DeploymentTarget, props.RetentionPolicySet, props.RetentionPeriodUnit, props.RetentionPeriodQuantityToKeep, taskLog, executionCancellation);
        }

        /// <summary>
        /// Resolving the directory comes first, so a target whose variables cannot produce it fails
        /// before any journal read or deletion.
        /// </summary>
        private ExecutionOutcome CleanOfflineDropTarget(
            RetentionPolicyExecutionProps props,
            ExecutionsOfflineDropEndpoint offlineDropEndpoint,
            Extensibility.HostServices.Diagnostics.ITaskLog taskLog,
            IExecutionCancellation executionCancellation)
        {
            var targetManifest = props.ExecutionPlan.Manifest.GetTargetManifest(null, props.DeploymentTarget, null, props.TagTesterFactory);
            var offlineDropBatch = new OfflineDropBatch(props.DeploymentTarget.Id, offlineDropEndpoint, props.ServerTaskId.Value, props.ConfigurationReadModel.GetHomeConfiguration().HomeDirectory);

            var variables = targetManifest.GetReadOnlyVariables();
            var projectExecutionsDirectory = offlineDropBatch.ProjectExecutionsDirectory(variables);
            if (projectExecutionsDirectory.HasError)
            {
                return ExecutionOutcome.Failed(projectExecutionsDirectory.Error);
            }

            // This is kept on the execution because journal removal runs later, often in another
            // message handler, and needs the same directory.
            ProjectExecutionsDirectory = projectExecutionsDirectory.Value;

            var idempotentGetAllJournalEntries = props.RetentionPolicyCleaner.GetAllOfflineDropJournalEntries(props.ProcessExecutionId, props.StepExecutionId, Id, props.DeploymentTarget.Id.ToMachineId(), ProjectExecutionsDirectory, taskLog, executionCancellation.OperationCancellationToken);
            // When not completed, the wrapped outcome is returned. The entries then arrive through
            // an OfflineDropGetAllJournalEntries succeeded or failed event.
            if (!idempotentGetAllJournalEntries.Completed)
            {
                return idempotentGetAllJournalEntries.ExecutionOutcome;
            }

            return ContinueAfterGettingJournalEntries(props, idempotentGetAllJournalEntries.JournalEntries, taskLog, executionCancellation);
        }

        /// <summary>
        /// Messages are acted on only when they carry this execution's Id. A matching message of a
        /// type not listed here, and any other message except a process timeout, returns Executing
        /// and leaves the execution running.
        /// </summary>
        protected override async Task<ExecutionOutcome> HandleInternal(RetentionPolicyExecutionProps props, IMessage message, IExecutionCancellation executionCancellation)
        {
            await Task.CompletedTask;
            if (message is IHaveRetentionPolicyExecutionId messageHasRetentionPolicyExecutionId && messageHasRetentionPolicyExecutionId.RetentionPolicyExecutionId == Id)
            {
                switch (message)
                {
                    // Ends the plain target path. RemoveJournalEntriesSucceeded below ends the
                    // offline drop path.
                    case DeploymentTargetCleanedServiceBusEvent:
                        return ExecutionOutcome.Complete();

                    case DeploymentTargetCleaningFailedServiceBusEvent cleaningFailedEvent:
                        return Failed(cleaningFailedEvent.Error);

                    case OfflineDropGetAllJournalEntriesSucceededServiceBusEvent getAllJournalEntriesSucceededEvent:
                        return Handle(props, getAllJournalEntriesSucceededEvent, executionCancellation);

                    case OfflineDropGetAllJournalEntriesFailedServiceBusEvent getAllJournalEntriesFailedEvent:
                        return Failed(getAllJournalEntriesFailedEvent.Error);

                    case OfflineDropDeleteDropLocationSucceededServiceBusEvent dropDeleteDropLocationSucceededEvent:
                        return Handle(props, dropDeleteDropLocationSucceededEvent, executionCancellation);

                    case OfflineDropDeleteDropLocationFailedServiceBusEvent dropLocationDeletionFailedEvent:
                        return Handle(props, dropLocationDeletionFailedEvent, executionCancellation);

                    case OfflineDropRemoveJournalEntriesSucceededServiceBusEvent:
                        return ExecutionOutcome.Complete();

                    case OfflineDropRemoveJournalEntriesFailedServiceBusEvent removeJournalEntriesFailedEvent:
                        return Failed(removeJournalEntriesFailedEvent.Error);
                }
            }
            else if (message is ProcessExecutionTimedOutServiceBusEvent processExecutionTimedOutEvent)
            {
                return await HandleAsync(processExecutionTimedOutEvent, props, executionCancellation);
            }

            return ExecutionOutcome.Executing();
        }

        /// <summary>
        /// Cancellation is checked before any drop location is deleted. A cancel that arrives while
        /// the journal is being read therefore stops the work without removing anything.
        /// </summary>
        private ExecutionOutcome Handle(RetentionPolicyExecutionProps props, OfflineDropGetAllJournalEntriesSucceededServiceBusEvent getAllJournalEntriesSucceededEvent, IExecutionCancellation executionCancellation)
        {
            if (executionCancellation.IsExecutionCancelling())
            {
                return ExecutionOutcome.ExecutionCancelled();
            }

            var allJournalEntries = getAllJournalEntriesSucceededEvent.JournalEntries.Select(MapFromOfflineDropJournalEntryDtoToJournalEntry.Map).ToList();
            return ContinueAfterGettingJournalEntries(props, allJournalEntries, props.TaskLog, executionCancellation);
        }

        private ExecutionOutcome Handle(RetentionPolicyExecutionProps props, OfflineDropDeleteDropLocationSucceededServiceBusEvent dropDeleteDropLocationSucceededEvent, IExecutionCancellation executionCancellation)
        {
            return CompleteDeletingDropLocations(props, dropDeleteDropLocationSucceededEvent.DroppedTo, executionCancellation);
        }

        private ExecutionOutcome Handle(RetentionPolicyExecutionProps props, OfflineDropDeleteDropLocationFailedServiceBusEvent dropLocationDeletionFailedEvent, IExecutionCancellation executionCancellation)
        {
            // The error is mapped once and used both for the log entry and, when it is the first,
            // for the final outcome.
            var error = MapFromKnownExecutionErrorDtoToKnownExecutionError.Map(dropLocationDeletionFailedEvent.Error);
            props.Logger.Error(error.GetKnownExecutionException(), "Error deleting offline drop location.");

            // Record the first failure and wait for the rest of the drop locations to finish before returning the error.
            FirstOfflineDropDeletionError ??= error;

            return CompleteDeletingDropLocations(props, dropLocationDeletionFailedEvent.DroppedTo, executionCancellation);
        }

        /// <summary>
        /// Removing a location that is not in the list does nothing. Example: requests for A and B
        /// are pending. A fails, so the error is stored, the list becomes [B] and the result is
        /// Executing. B then succeeds, the list is empty and the stored error gives Failed. When
        /// any deletion fails, journal entries are not removed. Cancellation is checked only after
        /// every request has been answered.
        /// </summary>
        private ExecutionOutcome CompleteDeletingDropLocations(RetentionPolicyExecutionProps props, string droppedTo, IExecutionCancellation executionCancellation)
        {
            DropLocationsToDelete.Remove(droppedTo);
            if (DropLocationsToDelete.Count == 0)
            {
                if (FirstOfflineDropDeletionError != null)
                {
                    return ExecutionOutcome.Failed(FirstOfflineDropDeletionError);
                }

                if (executionCancellation.IsExecutionCancelling())
                {
                    return ExecutionOutcome.ExecutionCancelled();
                }

                return ContinueAfterDeletingOfflineDropLocations(props, executionCancellation);
            }

            return ExecutionOutcome.Executing();
        }

        /// <summary>
        /// When the toggle is off, the timeout is ignored and the execution keeps running.
        /// </summary>
        private async Task<ExecutionOutcome> HandleAsync(ProcessExecutionTimedOutServiceBusEvent processExecutionTimedOutEvent, RetentionPolicyExecutionProps props, IExecutionCancellation executionCancellation)
        {
            if (await props.ExecutionFeatureToggles.TerminateUnresponsiveProcessExecutionsFeatureToggle.IsEnabled(executionCancellation.OperationCancellationToken))
            {
                return ExecutionOutcome.Failed(UnresponsiveProcessExecutionError.From(processExecutionTimedOutEvent));
            }

            return ExecutionOutcome.Executing();
        }

        /// <summary>
        /// Maps an error carried in an event to the domain error used by the outcome.
        /// </summary>
        static ExecutionOutcome Failed(KnownExecutionErrorDto errorDto)
        {
            return ExecutionOutcome.Failed(MapFromKnownExecutionErrorDtoToKnownExecutionError.Map(errorDto));
        }

        /// <summary>
        /// Only entries in this step's retention policy set are considered. Every id chosen for
        /// deletion is saved, even when its drop location has to stay.
        /// </summary>
        ExecutionOutcome ContinueAfterGettingJournalEntries(
            RetentionPolicyExecutionProps props,
            List<JournalEntry> allJournalEntries,
            Extensibility.HostServices.Diagnostics.ITaskLog taskLog,
            IExecutionCancellation executionCancellation)
        {
            var deployments = allJournalEntries.Where(x => x.RetentionPolicySet == props.RetentionPolicySet).ToList();
            var deploymentsToDelete = GetDeploymentsToDelete(props, deployments);
            // Stored for ContinueAfterDeletingOfflineDropLocations, which may run in a later
            // message handler.
            DeploymentIdsToDelete = deploymentsToDelete.Select(x => x.Id).ToList();

            var outcomes = new List<ExecutionOutcome>();
            // A location is deleted only when no kept deployment in the same policy set shares it.
            // Distinct sends one request per location. Example: D1 and D2 were both dropped to X,
            // and only D1 is due for deletion. X stays, yet D1's journal entry is still removed
            // later.
            foreach (var droppedTo in deploymentsToDelete
                         .Where(d => deployments.None(x => x.DroppedTo == d.DroppedTo && !DeploymentIdsToDelete.Contains(x.Id)))
                         .Select(d => d.DroppedTo)
                         .Distinct())
            {
                var outcome = props.RetentionPolicyCleaner.DeleteOfflineDropLocation(props.ProcessExecutionId, props.StepExecutionId, Id, props.DeploymentTarget.Id.ToMachineId(), droppedTo, taskLog);
                // Stops at the first error. Locations already requested stay in
                // DropLocationsToDelete.
                if (outcome.HasError)
                {
                    return outcome;
                }

                DropLocationsToDelete.Add(droppedTo);
                outcomes.Add(outcome);
            }

            // When nothing is still executing, for example because nothing was due for deletion
            // and the list is empty, the journal entries are removed right away.
            if (outcomes.Any(e => e.Status == ExecutionStatus.Executing))
            {
                // An outcome could be completed or failed (if no message associated with the execution ID) so just return the aggregate.
                return ExecutionOutcome.Aggregate(outcomes.ToArray());
            }

            return ContinueAfterDeletingOfflineDropLocations(props, executionCancellation);
        }

        ExecutionOutcome ContinueAfterDeletingOfflineDropLocations(
            RetentionPolicyExecutionProps props,
            IExecutionCancellation executionCancellation)
        {
            // DeploymentIdsToDelete may be empty. Its outcome may keep the execution running until
            // an OfflineDropRemoveJournalEntries succeeded or failed event arrives.
            return props.RetentionPolicyCleaner.RemoveOfflineDropJournalEntries(props.ProcessExecutionId, props.StepExecutionId, Id, props.DeploymentTarget.Id.ToMachineId(), DeploymentIdsToDelete, ProjectExecutionsDirectory, props.TaskLog, executionCancellation.OperationCancellationToken);
        }

        /// <summary>
        /// Days selects by age against a cutoff. Any other unit treats the quantity as a count of
        /// newest entries to keep. Example: with a quantity of 3 and six entries, the newest four
        /// are skipped and the two oldest are returned. A quantity of 0 still keeps the newest
        /// entry.
        /// </summary>
        static IReadOnlyCollection<JournalEntry> GetDeploymentsToDelete(RetentionPolicyExecutionProps props, IEnumerable<JournalEntry> deployments)
        {
            var type = props.RetentionPeriodUnit;
            var quantity = props.RetentionPeriodQuantityToKeep;

            switch (type)
            {
                // Every entry older than the cutoff is selected, even when that is every entry.
                case Octopus.Core.Resources.RetentionUnit.Days:
                    deployments = deployments
                        .Where(InstalledBeforePolicyDayCutoff(props, quantity))
                        .ToList();
                    break;
                default:
                {
                    deployments = deployments
                        .OrderByDescending(deployment => deployment.InstalledOn)
                        .Skip(1 + quantity)   // Always skip the last n+1, where the +1 ensures we never remove the most recent deployment
                        .ToList();
                    break;
                }
            }

            return deployments.ToList();
        }

        /// <summary>
        /// The cutoff is computed once from the clock in UTC, when the predicate is built. Example:
        /// with 7 days, an entry installed 8 days ago is selected and one installed 6 days ago is
        /// kept. The comparison is strict, so an entry installed exactly at the cutoff is kept.
        /// </summary>
        static Func<JournalEntry, bool> InstalledBeforePolicyDayCutoff(RetentionPolicyExecutionProps props, int days)
        {
            var policyDayCutoff = props.Clock.GetCurrentInstant().ToDateTimeUtc().AddDays(-days);
            return journalEntry => journalEntry.InstalledOn < policyDayCutoff;
        }
    }
}
