/*
 * Result of a step package mapping: optional properties plus variables.
 */
using Octopus.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.StepPackages.ReplacedExecution;

public record MappedDelta(PropertiesDictionary? Properties, VariableCollection Variables);
