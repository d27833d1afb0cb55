/*
 * Expands an execution step of one action type into planned steps for an execution environment,
 * using a callback that maps a string to a CorrelationId.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Planning;
using CalvaDor.ExecutionsV2.Model.ExecutionEnvironments;
using CalvaDor.ExecutionsV2.Model.Process;
using CalvaDor.MessageContracts.Diagnostics;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionInjection;

public interface IStepInjector
{
    string ActionType { get; }

    /// <summary>
    /// Here the cancellation token comes before the correlation callback, not last.
    /// </summary>
    Task<PlannedStep[]> GetInjectedSteps(ExecutionStep step, ExecutionEnvironment environment,
        CancellationToken cancellationToken, Func<string, CorrelationId> getStepCorrelationId);
}
