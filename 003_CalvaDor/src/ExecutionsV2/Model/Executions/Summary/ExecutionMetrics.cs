/*
 * Collects per-step metrics for a process run, grouped into batches of steps that were executed in
 * parallel. Each call to AddParallelStepExecutions appends one batch. Lookups by step id search
 * the batches in order, and the Max properties aggregate over all batches.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

namespace CalvaDor.ExecutionsV2.Model.Executions.Summary
{
    [GenerateIEquatable]
    [GenerateIDeepCloneable]
    public partial class ExecutionMetrics
    {
        /// <summary>
        /// The list is private but named for JSON, so the batches survive serialisation.
        /// </summary>
        [JsonProperty("parallelStepExecutionMetrics")]
        List<ParallelStepExecutionMetrics> ParallelStepExecutionMetrics { get; } = new();
        public IEnumerable<StepExecutionMetrics> StepExecutionMetrics => ParallelStepExecutionMetrics.SelectMany(p => p.StepExecutionMetrics);

        /// <summary>
        /// Max throws on an empty sequence, so an empty run reports 0. Batches of 2 and 3 steps
        /// give 3.
        /// </summary>
        public int MaxParallelSteps => ParallelStepExecutionMetrics.Any() ? ParallelStepExecutionMetrics.Max(p => p.StepCount) : 0;
        public int MaxParallelTargets => ParallelStepExecutionMetrics.Any() ? ParallelStepExecutionMetrics.Max(p => p.ParallelExecutedTargetsCount) : 0;
        public int MaxStepTargets => ParallelStepExecutionMetrics.Any() ? ParallelStepExecutionMetrics.Max(p => p.MaxExecutedTargetsCount) : 0;

        /// <summary>
        /// First throws if no batch contains the step, unlike GetStep, which returns null.
        /// </summary>
        public ParallelStepExecutionMetrics GetParallelStepExecutionMetricsForStep(StepExecutionId stepExecutionId) => ParallelStepExecutionMetrics.First(p => p.ContainsStep(stepExecutionId));

        public StepExecutionMetrics? GetStep(StepExecutionId stepExecutionId) => ParallelStepExecutionMetrics.Select(p => p.GetStepExecutionMetrics(stepExecutionId)).FirstOrDefault(s => s != null);

        public void AddVariableCounts(StepExecutionId stepExecutionId, int numVariables, int size)
        {
            var step = GetStep(stepExecutionId);

            // Counts for a step id that is not in any batch are dropped silently.
            step?.AddVariables(numVariables, size);
        }

        public void AddParallelStepExecutions(IEnumerable<StepExecutionBase> steps)
        {
            var metric = new ParallelStepExecutionMetrics(steps.Select(StepMetric).ToList());
            ParallelStepExecutionMetrics.Add(metric);
        }

        StepExecutionMetrics StepMetric(StepExecutionBase s) => new(s.Id, s.PlannedStep.Name, s.PlannedStep.Actions.Select(a => a.ActionType).ToArray());
    }
}
