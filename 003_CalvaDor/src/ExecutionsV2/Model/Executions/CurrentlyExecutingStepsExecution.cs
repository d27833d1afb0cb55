/*
 * Runs a set of planned step executions in parallel slots through OctoParallelForeachExecution,
 * under its own CurrentlyExecutingStepsExecutionId. Create is the public entry point. It assigns a
 * fresh id, copies the planned executions into a list, and passes
 * StepsExecutionParallelSlot.Create as the factory the base uses to build slots.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.OctoParallelForeachExecutions;
using static CalvaDor.Orchestration.ServerTasks.OctoParallel;

namespace CalvaDor.ExecutionsV2.Model.Executions
{
    public class CurrentlyExecutingStepsExecution : OctoParallelForeachExecution<StepExecutionProps, StepExecutionBase, StepsExecutionParallelSlot>
    {
        /// <summary>
        /// Passes only the failure policy to the base, with no planned executions, parallelism
        /// limit or slot factory.
        /// </summary>
        private CurrentlyExecutingStepsExecution(CurrentlyExecutingStepsExecutionId id, OnTaskFailure onTaskFailure) : base(onTaskFailure)
        {
            Id = id;
        }
        
        private CurrentlyExecutingStepsExecution(CurrentlyExecutingStepsExecutionId id, int maxParallelism, OnTaskFailure onTaskFailure, List<PlannedExecution<StepExecutionBase>> plannedExecutions, Func<StepsExecutionParallelSlot> parallelExecutionSlotFactory) : base(plannedExecutions, onTaskFailure, maxParallelism, parallelExecutionSlotFactory)
        {
            Id = id;
        }

        public CurrentlyExecutingStepsExecutionId Id { get; private set; }

        public static CurrentlyExecutingStepsExecution Create(int maxParallelism, OnTaskFailure onTaskFailure, IEnumerable<PlannedExecution<StepExecutionBase>> plannedExecutions)
        {
            // ToList materialises the sequence once, so a lazy enumerable is not re-evaluated by
            // the base.
            return new CurrentlyExecutingStepsExecution(new CurrentlyExecutingStepsExecutionId(), maxParallelism, onTaskFailure, plannedExecutions.ToList(), StepsExecutionParallelSlot.Create);
        }
    }
}
