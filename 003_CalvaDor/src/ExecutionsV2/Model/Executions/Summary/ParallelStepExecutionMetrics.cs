/*
 * Holds the metrics of one batch of steps executed in parallel, deriving step and target counts
 * from the per-step machine counts.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

namespace CalvaDor.ExecutionsV2.Model.Executions.Summary
{
    [GenerateIEquatable]
    [GenerateIDeepCloneable]
    public partial class ParallelStepExecutionMetrics
    {
        public ParallelStepExecutionMetrics(IReadOnlyList<StepExecutionMetrics> stepExecutionMetrics)
        {
            StepExecutionMetrics = stepExecutionMetrics;
        }

        public IReadOnlyList<StepExecutionMetrics> StepExecutionMetrics { get; }

        public int StepCount => StepExecutionMetrics.Count;

        /// <summary>
        /// Steps on 2 and 3 machines give 5 targets in parallel, while MaxExecutedTargetsCount
        /// gives 3.
        /// </summary>
        public int ParallelExecutedTargetsCount => StepExecutionMetrics.Sum(m => m.MachineCount);

        public int MaxExecutedTargetsCount => StepExecutionMetrics.Any() ? StepExecutionMetrics.Max(m => m.MachineCount) : 0;

        /// <summary>
        /// Returns the first metric with a matching id, or null when none match.
        /// </summary>
        public StepExecutionMetrics? GetStepExecutionMetrics(StepExecutionId stepExecutionId) => StepExecutionMetrics.FirstOrDefault(m => m.StepExecutionId == stepExecutionId);

        public bool ContainsStep(StepExecutionId stepExecutionId) => StepExecutionMetrics.Any(m => m.StepExecutionId == stepExecutionId);
    }
}
