/*
 * Deletes deployment targets that have stayed unavailable longer than their machine policy allows,
 * running once a minute on the cluster leader. Trigger loads every policy and keeps those whose
 * cleanup behaviour is DeleteUnavailableMachines. For each of those it walks the policy's enabled
 * machines. ShouldBeDeleted decides from the stored health status and the clock. DeleteMachine
 * removes the machine and writes an audit event in one transaction. Each query and each deletion
 * opens its own short transaction, so one machine's deletion is committed before the next machine
 * is checked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nevermore;
using Octopus.Core.DomainEvents;
using Octopus.Core.DomainEvents.Events;
using Octopus.Core.Model.Clustering;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Policies;
using Octopus.Core.Persistence.Indexes;
using Octopus.Core.Resources;
using Octopus.Shared.Diagnostics;
using Octopus.Shared.Util;
using Octopus.Time;

namespace CalvaDor.Schedules
{
    public class CleanUnavailableMachines : IRunOnASchedule
    {
        /// <summary>
        /// Correlation id for the log context built in the constructor, so every run of this job
        /// logs under one shared id.
        /// </summary>
        public const string LogCorrelationId = "ScheduledTasks_CleanUnavailableMachines";

        private readonly IRelationalStore store;
        private readonly IDeleteCommand deleteCommand;
        private readonly IEventStore eventStore;
        private readonly IClock clock;
        private readonly LogContext taskLogContext;
        private readonly ILogWithContext log = Log.Octopus();
        private readonly IDomainEventService domainEventService;

        public CleanUnavailableMachines(IRelationalStore store, IDeleteCommand deleteCommand, IEventStore eventStore, IClock clock, IDomainEventService domainEventService)
        {
            this.store = store;
            this.deleteCommand = deleteCommand;
            this.eventStore = eventStore;
            this.clock = clock;
            this.domainEventService = domainEventService;

            taskLogContext = LogContext.CreateNew(LogCorrelationId);
        }

        /// <summary>
        /// Returns true only for the leader rank, so in a cluster the cleanup runs on one node
        /// rather than on each.
        /// </summary>
        public bool AppliesToLeadershipRank(LeadershipRank rank)
        {
            return rank == LeadershipRank.Leader;
        }

        public bool IsEnabled { get; set; } = true;

        /// <summary>
        /// Fixed interval: the job runs again one minute later, so a machine can outlive its
        /// threshold by up to about that long before it is deleted.
        /// </summary>
        public TimeSpan GetTimeUntilNextTrigger()
        {
            return TimeSpan.FromMinutes(1);
        }

        public void Trigger()
        {
            using (log.WithinBlock(taskLogContext))
            {
                // A policy with a null MachineCleanupPolicy compares as null and drops out here.
                // ToDictionary throws on a duplicate Id, which would end the whole run before any
                // machine is examined.
                var policies = GetAllMachinePolicies().Where(p => p.MachineCleanupPolicy?.DeleteMachinesBehavior == DeleteMachinesBehavior.DeleteUnavailableMachines)
                    .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(p => p.Id, p => p);

                if (!policies.Any())
                {
                    log.Verbose("There are no machine policies configured to automatically delete unavailable machines, nothing to do here");
                    return;
                }

                foreach (var policy in policies.Values)
                {
                    log.Verbose($"Machines with the policy '{policy.Name}' will be deleted if they are unavailable for more than {policy.MachineCleanupPolicy.DeleteMachinesElapsedTimeSpan}");
                    log.Verbose("Note: Disabled machines are ignored since they do not get health checks whilst disabled.");

                    foreach (var machine in GetMachinesForPolicy(policy))
                    {
                        // The try wraps each machine separately. A failure while checking or
                        // deleting one machine is logged and raised as a DeleteMachineFailed
                        // machine event, and the loop goes on to the next machine.
                        try
                        {
                            if (ShouldBeDeleted(machine, policy))
                            {
                                DeleteMachine(machine, policy);
                            }
                        }
                        catch (Exception e)
                        {
                            log.Error(e, $"Machine {machine.Name} failed to automatically cleanup.");
                            domainEventService.RaiseMachineEvent(MachineEventType.DeleteMachineFailed, machine);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Filters in SQL to enabled machines on this policy, sorted by name. The list is fully
        /// read by ToList before the transaction is disposed.
        /// </summary>
        private List<Machine> GetMachinesForPolicy(MachinePolicy policy)
        {
            using (var transaction = store.BeginTransaction(RetriableOperation.Insert | RetriableOperation.Select, $"{nameof(CleanUnavailableMachines)}.{nameof(GetMachinesForPolicy)}"))
            {
                return transaction
                    .Query<Machine>()
                    .Where("IsDisabled = @isDisabled AND MachinePolicyId = @machinePolicyId")
                    .Parameter("isDisabled", false)
                    .Parameter("machinePolicyId", policy.Id)
                    .OrderBy("Name")
                    .ToList();
            }
        }

        /// <summary>
        /// Loads every policy unfiltered; the cleanup-behaviour filter is applied in memory by
        /// Trigger.
        /// </summary>
        private List<MachinePolicy> GetAllMachinePolicies()
        {
            using (var transaction = store.BeginTransaction(RetriableOperation.Insert | RetriableOperation.Select, $"{nameof(CleanUnavailableMachines)}.{nameof(GetAllMachinePolicies)}"))
            {
                return transaction
                    .Query<MachinePolicy>()
                    .ToList();
            }
        }

        /// <summary>
        /// The delete and its audit event share one transaction and are committed together, and the
        /// info log is written only after the commit. Worked example: a threshold of 1 h 30 m has
        /// TotalMinutes of 90, so the event reads "more than 90 minutes".
        /// </summary>
        private void DeleteMachine(Machine machine, MachinePolicy machinePolicy)
        {
            using (var transaction = store.BeginTransaction(RetriableOperation.Insert | RetriableOperation.Select, $"{nameof(CleanUnavailableMachines)}.{nameof(DeleteMachine)}"))
            {
                deleteCommand.Delete(transaction, machine);

                var eventBuilder = new EventBuilder(EventCategory.Deleted)
                    .Append(TypeExtensions.DisplayName(machine.GetType()))
                    .Append(" ")
                    .AppendReference(machine.Name, machine.Id)
                    .Append($" was deleted because it was unavailable for more than {machinePolicy.MachineCleanupPolicy.DeleteMachinesElapsedTimeSpan.TotalMinutes} minutes");

                eventStore.Store(transaction, eventBuilder.Build(), machine);

                transaction.Commit();
            }

            log.Info($"Deleted {machine.Name}");
        }

        /// <summary>
        /// Returns true only when the machine has a health record, a policy id, status Unavailable
        /// and an UnavailableSince time, and the time since then is strictly greater than the
        /// policy's threshold. Any other status, or Unavailable without a start time, yields false.
        /// </summary>
        private bool ShouldBeDeleted(Machine machine, MachinePolicy machinePolicy)
        {
            var health = machine.Health;
            if (health == null)
            {
                log.Verbose($"The machine {machine.Name} has never had a health check, ignoring.");
                return false;
            }

            if (machine.MachinePolicyId == null)
            {
                log.Warn($"The machine {machine.Name} does not have a machine policy which should never happen - please contact Octopus support.");
                return false;
            }

            if (health.Status == MachineStatus.Unavailable)
            {
                if (health.UnavailableSince.HasValue)
                {
                    log.Verbose($"The machine {machine.Name} is currently unavailable and is being considered for deletion.");
                    // Example: UnavailableSince is 10:00 UTC and the threshold is one hour. At
                    // 11:00 the elapsed time equals the threshold and is not greater, so the
                    // machine stays. The first run after 11:00 deletes it.
                    var unavailableTime = clock.GetUtcTime().Subtract(health.UnavailableSince.Value);

                    var canDelete = unavailableTime > machinePolicy.MachineCleanupPolicy.DeleteMachinesElapsedTimeSpan;
                    if (!canDelete)
                    {
                        log.Verbose($"The machine {machine.Name} has been unavailable for {unavailableTime} which is less than {machinePolicy.MachineCleanupPolicy.DeleteMachinesElapsedTimeSpan} so it will not be deleted yet.");
                    }
                    else
                    {
                        log.Info($"The machine {machine.Name} has been unavailable for {unavailableTime} and has been marked for deletion.");
                    }

                    return canDelete;
                }
            }

            return false;
        }
    }
}
