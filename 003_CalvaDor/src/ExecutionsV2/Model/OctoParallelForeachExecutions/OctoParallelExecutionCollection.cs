/*
 * Wraps a fixed list of executions together with an id selector, so parallel code can refer to
 * executions by string id and look them up again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CalvaDor.ExecutionsV2.Model.Executions;

namespace CalvaDor.ExecutionsV2.Model.OctoParallelForeachExecutions;

public class OctoParallelExecutionCollection<TProps, TExecution> 
    where TExecution : ReentrantExecution<TProps>
{
    private readonly IReadOnlyList<TExecution> allExecutions;
    private readonly Func<TExecution, string> getExecutionId;

    public OctoParallelExecutionCollection(IReadOnlyList<TExecution> allExecutions,
                                           Func<TExecution, string> getExecutionId)
    {
        this.allExecutions = allExecutions;
        this.getExecutionId = getExecutionId;
    }

    /// <summary>
    /// Re-applies the selector each time the sequence is enumerated.
    /// </summary>
    public IEnumerable<string> AllExecutionIds => allExecutions.Select(getExecutionId);
    public int Count => allExecutions.Count;

    public string GetExecutionId(TExecution execution)
    {
        return getExecutionId(execution);
    }

    public TExecution GetExecution(string executionId)
    {
        // A linear scan that returns the first match; First throws InvalidOperationException when
        // no execution has that id.
        return allExecutions.First(e => getExecutionId(e) == executionId);
    }
}
