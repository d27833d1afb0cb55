using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.ExecutionsV2.Model.Executions.Ids;
using Octopus.Core.ExecutionsV2.Planning;

namespace CalvaDor.ExecutionsV2.Model;

/// <summary>
/// Closed factory for creating ActionResumptionExecution instances.
/// Interface is in the Server assembly; the implementation is in the Execution assembly.
/// </summary>
public interface IActionResumptionExecutionFactory
{
    /// <summary>
    /// The ordinal index gives the position of the action resumption within the guidance execution.
    /// </summary>
    ActionResumptionExecution Create(
        GuidanceExecutionId guidanceExecutionId,
        int ordinalIndex,
        PlannedStep step,
        PlannedAction action);
}
