/*
 * Records one step's identity and action types, plus a machine count that is set and
 * output-variable totals that accumulate.
 */
using System.Collections.Generic;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

namespace CalvaDor.ExecutionsV2.Model.Executions.Summary
{
    [GenerateIEquatable]
    [GenerateIDeepCloneable]
    public partial class StepExecutionMetrics
    {
        /// <summary>
        /// A null name or null action types become empty values, so neither property is ever null.
        /// </summary>
        public StepExecutionMetrics(StepExecutionId stepExecutionId, string? name = null, string[]? actionTypes = null)
        {
            StepExecutionId = stepExecutionId;
            Name = name ?? string.Empty;
            ActionTypes = actionTypes ?? [];
        }

        public StepExecutionId StepExecutionId { get; }
        public string Name { get; }
        [DeepCloner<StepExecutionMetricsActionTypesDeepCloner, IReadOnlyCollection<string>>]
        public IReadOnlyCollection<string> ActionTypes { get; }

        public int MachineCount { get; private set; }
        public int OutputVariableCount { get; private set; }
        public long OutputVariableSize { get; private set; }

        public void SetMachineCount(int machineCount)
        {
            MachineCount = machineCount;
        }

        /// <summary>
        /// Each call adds to the running totals rather than replacing them, unlike SetMachineCount.
        /// </summary>
        public void AddVariables(int numVariables, long variableSize)
        {
            OutputVariableCount += numVariables;
            OutputVariableSize += variableSize;
        }
    }

    /// <summary>
    /// Generated deep clones use this for ActionTypes. It returns the same instance, so a clone
    /// shares the collection with its source.
    /// </summary>
    public class StepExecutionMetricsActionTypesDeepCloner : IDeepCloner<IReadOnlyCollection<string>>
    {
        public static IReadOnlyCollection<string> DeepClone(IReadOnlyCollection<string> input)
        {
            return input;
        }
    }
}
