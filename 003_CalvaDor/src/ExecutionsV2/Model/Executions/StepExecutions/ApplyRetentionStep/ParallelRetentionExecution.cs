/*
 * Defines the parallel-foreach execution for machine retention work and the slot type those
 * executions run in. Both build on the generic OctoParallelForeachExecution and
 * ParallelExecutionSlot bases. Create turns the planned machine retention executions into a list
 * and gives the execution an ID built with the ID type's parameterless constructor. It passes
 * RetentionParallelSlot.Create as the slot factory handed to the base class, together with the
 * parallelism limit and failure policy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CalvaDor.ExecutionsV2.Model.CalamariExecutions;
using CalvaDor.ExecutionsV2.Model.OctoParallelForeachExecutions;
using static CalvaDor.Orchestration.ServerTasks.OctoParallel;

namespace CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep
{
    public class ParallelRetentionExecution:OctoParallelForeachExecution<MachineRetentionExecutionProps, MachineRetentionExecution, RetentionParallelSlot>
    {
        public Server.ExecutionsV2.MessageContracts.ServiceBus.TinyType.ParallelRetentionExecutionId Id { get; private set; }

        ParallelRetentionExecution(Server.ExecutionsV2.MessageContracts.ServiceBus.TinyType.ParallelRetentionExecutionId id, OnTaskFailure onTaskFailure) : base(onTaskFailure)
        {
            Id = id;
        }

        /// <summary>
        /// Forwards the plans, failure policy, parallelism limit and slot factory to the base
        /// class. Only the ID is kept here.
        /// </summary>
        ParallelRetentionExecution(Server.ExecutionsV2.MessageContracts.ServiceBus.TinyType.ParallelRetentionExecutionId id, int maxParallelism, OnTaskFailure onTaskFailure, List<PlannedExecution<MachineRetentionExecution>> plannedExecutions, Func<RetentionParallelSlot> parallelExecutionSlotFactory) : base(plannedExecutions, onTaskFailure, maxParallelism, parallelExecutionSlotFactory)
        {
            Id = id;
        }

        public static ParallelRetentionExecution Create(int maxParallelism, OnTaskFailure onTaskFailure, IEnumerable<PlannedExecution<MachineRetentionExecution>> plannedExecutions)
        {
            // ToList enumerates plannedExecutions exactly once, so a lazily evaluated sequence is
            // materialised here and later changes to its source do not reach the execution.
            return new ParallelRetentionExecution(new Server.ExecutionsV2.MessageContracts.ServiceBus.TinyType.ParallelRetentionExecutionId(), maxParallelism, onTaskFailure, plannedExecutions.ToList(),  RetentionParallelSlot.Create);
        }
    }

    public class RetentionParallelSlot : ParallelExecutionSlot<MachineRetentionExecutionProps, MachineRetentionExecution>
    {
        public Server.ExecutionsV2.MessageContracts.ServiceBus.TinyType.RetentionParallelSlotId Id { get; private set; }

        RetentionParallelSlot(Server.ExecutionsV2.MessageContracts.ServiceBus.TinyType.RetentionParallelSlotId id)
        {
            Id = id;
        }

        /// <summary>
        /// Used as the slot factory. Each invocation constructs a new slot whose ID comes from the
        /// ID type's parameterless constructor.
        /// </summary>
        public static RetentionParallelSlot Create()
        {
            return new RetentionParallelSlot(new Server.ExecutionsV2.MessageContracts.ServiceBus.TinyType.RetentionParallelSlotId());
        }
    }
}
