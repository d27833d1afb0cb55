/*
 * Chooses between deployment and runbook-run handling from an execution's ExecutionType. Match
 * calls the delegate for that type and returns its result. Switch is the async form: it wraps each
 * action so it returns a Task of bool and passes them to Match. An unknown type throws in both.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

namespace Octopus.Core.ExecutionsV2.Executions;

public static class ExecutionExtensionMethods
{
    /// <summary>
    /// Each async lambda returns true only to give Match a result type; the value is thrown away
    /// once the task is awaited.
    /// </summary>
    public static async Task Switch(
        this IExecution execution,
        Func<IExecution, CancellationToken, Task> deploymentAction,
        Func<IExecution, CancellationToken, Task> runbookRunAction,
        CancellationToken cancellationToken)
    {
        await execution.Match(
            async deployment =>
            {
                await deploymentAction(deployment, cancellationToken);
                return true;
            },
            async runbookRun =>
            {
                await runbookRunAction(runbookRun, cancellationToken);
                return true;
            });
    }
    

    /// <summary>
    /// Both delegates receive the same IExecution and are not given a narrower type. Any
    /// ExecutionType other than the two handled throws ArgumentOutOfRangeException.
    /// </summary>
    public static T Match<T>(this IExecution execution, Func<IExecution, T> deploymentAction, Func<IExecution, T> runbookRunAction)
    {
        return execution.ExecutionType switch
        {
            ExecutionType.Deployment => deploymentAction(execution),
            ExecutionType.RunbookRun => runbookRunAction(execution),
            _ => throw new ArgumentOutOfRangeException(nameof(execution)),
        };
    }
}
