/*
 * Runs machine executions in parallel through the generic OctoParallelForeachExecution, bounded by
 * a maximum parallelism and a failure policy, and tags the whole batch with its owning process
 * execution. Create is the entry point: it assigns a new id, materializes the planned executions
 * and supplies a slot factory, so each slot gets its own fresh id.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.Model.Executions.Ids;
using CalvaDor.ExecutionsV2.Model.OctoParallelForeachExecutions;

namespace CalvaDor.ExecutionsV2.Model.Executions
{
    public class ParallelMachineExecution : OctoParallelForeachExecution<MachineExecutionProps, MachineExecution, MachineExecutionParallelSlot>
    {
        public ParallelMachineExecutionId Id { get; private set; }
        public ProcessExecutionId ProcessExecutionId { get; private set; }

        /// <summary>
        /// Gives the base only the failure policy, without planned executions, parallelism or a
        /// slot factory.
        /// </summary>
        ParallelMachineExecution(ParallelMachineExecutionId id,
                                 Orchestration.ServerTasks.OctoParallel.OnTaskFailure onTaskFailure,
                                 ProcessExecutionId processExecutionId) : base(onTaskFailure)
        {
            Id = id;
            ProcessExecutionId = processExecutionId;
        }

        ParallelMachineExecution(ParallelMachineExecutionId id,
                                 int maxParallelism,
                                 Orchestration.ServerTasks.OctoParallel.OnTaskFailure onTaskFailure,
                                 List<PlannedExecution<MachineExecution>> plannedExecutions,
                                 System.Func<MachineExecutionParallelSlot> parallelExecutionSlotFactory,
                                 ProcessExecutionId processExecutionId)
            : base(plannedExecutions, onTaskFailure, maxParallelism, parallelExecutionSlotFactory)
        {
            Id = id;
            ProcessExecutionId = processExecutionId;
        }

        [SuppressMessage("ReSharper", "LocalFunctionHidesMethod")]
        public static ParallelMachineExecution Create(int maxParallelism,
                                                      Orchestration.ServerTasks.OctoParallel.OnTaskFailure onTaskFailure,
                                                      IEnumerable<PlannedExecution<MachineExecution>> plannedExecutions,
                                                      ProcessExecutionId processExecutionId)
        {
            // ToList enumerates plannedExecutions once into a new list. The method group
            // MachineExecutionParallelSlot.Create is passed as the slot factory, so every slot it
            // yields carries its own new Guid id.
            return new ParallelMachineExecution( new ParallelMachineExecutionId(), maxParallelism, onTaskFailure, plannedExecutions.ToList(), MachineExecutionParallelSlot.Create, processExecutionId);
        }
    }
}
