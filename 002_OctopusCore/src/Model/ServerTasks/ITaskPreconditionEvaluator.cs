/*
 * Combines many task precondition check results into one rolled-up result.
 */
using System.Collections.Generic;

namespace Octopus.Core.Model.ServerTasks;

public interface ITaskPreconditionEvaluator
{
    RolledUpTaskPreconditionResult Evaluate(IEnumerable<Octopus.Core.Tasks.TaskPreconditionCheckResult> results);
}
