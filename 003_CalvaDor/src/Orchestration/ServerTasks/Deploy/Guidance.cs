/*
 * Runs a deployment action's callback and, when guided execution is switched on in the shared
 * guidance state, turns each failure into an interruption that a person answers with Retry,
 * Ignore, Exclude or Fail. Execute picks the path. ExecuteWithGuidance loops over the callback
 * and, after each failure, asks ShouldRetryExecution, which wraps HandleInterruption. Interrupt
 * stores an interruption inside a unit of work, then polls until it is answered. A Fail answer
 * leaves Execute as ForcedGuidedFailureException, with the original failure as its inner
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.ServerTasks;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;
using Octopus.Core.Tasks;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Manual;
using Serilog;

namespace CalvaDor.Orchestration.ServerTasks.Deploy;

/// <summary>
/// Carries a Fail decision upward, wrapping the failure that caused it as InnerException; the empty
/// message leaves the inner exception as the only detail.
/// </summary>
class ForcedGuidedFailureException : Exception
{
    public ForcedGuidedFailureException(Exception exception)
        : base(string.Empty, exception)
    {
    }
}

public class Guidance : IGuidance
{
    /// <summary>
    /// Retries allowed after the first failure: the failure that follows the tenth retry is the one
    /// raised with wasLastAttempt set.
    /// </summary>
    public const int MaxRetryAttempts = 10;

    readonly ITaskContext taskContext;
    /// <summary>
    /// Supplies the related document ids for interruptions and the flag that decides whether
    /// failures are guided at all.
    /// </summary>
    readonly IGuidanceState guidanceState;

    readonly IUnitOfWorkExecutor unitOfWorkExecutor;

    public Guidance(ITaskContext taskContext, IGuidanceState guidanceState, IUnitOfWorkExecutor unitOfWorkExecutor)
    {
        this.taskContext = taskContext;
        this.guidanceState = guidanceState;
        this.unitOfWorkExecutor = unitOfWorkExecutor;
    }

    public async Task Execute(
        Func<CancellationToken, Task> callback,
        string actionName,
        bool actionIsRequiredToRun,
        ITaskLog taskLog,
        Action? callbackOnExclude = null,
        CancellationToken cancellationToken = default)
    {
        // Without the flag, any exception from the callback propagates unchanged; both paths run
        // under the task context's token rather than the token passed in.
        if (guidanceState.IsMaintenanceModeEnabled())
            await ExecuteWithGuidance(callback, actionName, actionIsRequiredToRun, callbackOnExclude, taskLog, taskContext.CancellationToken);
        else
            await ExecuteWithoutGuidance(callback, taskContext.CancellationToken);
    }

    async Task ExecuteWithGuidance(
        Func<CancellationToken, Task> callback,
        string actionName,
        bool actionIsRequiredToRun,
        Action? callbackOnExclude,
        ITaskLog taskLog,
        CancellationToken cancellationToken)
    {
        var retry = 0;
        // Ends on success, on a settled Ignore or Exclude, or by an exception; there is no loop
        // counter limit, so only the chosen outcome stops retrying.
        while (true)
        {
            // Checked before every attempt so a cancelled task stops instead of running the action
            // again.
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                await callback(cancellationToken);
                break;
            }
            catch (Exception e) when (
                e is ForcedGuidedFailureException
                || e is ManualActionAbortedException
            )
            {
                // These mean a decision was already made deeper in the callback, so no second
                // interruption is raised; the inner exception is rethrown when present.
                throw e.InnerException ?? e;
            }
            catch (Exception ex)
            {
                taskLog.Error(ex.PrettyPrint());

                // wasLastAttempt is true only when retry equals MaxRetryAttempts: the first
                // failure has retry 0, so the eleventh failure reports it. A Fail answer throws
                // from inside this catch block, so the filter above does not unwrap it. False
                // means the failure was ignored or the target excluded, and the action counts as
                // finished.
                if (await ShouldRetryExecution(unitOfWorkExecutor, taskContext.TaskId.ToServerTaskId(), guidanceState.GetRelatedTo(), ex, actionName, actionIsRequiredToRun, callbackOnExclude, taskLog, retry == MaxRetryAttempts, cancellationToken) == false)
                    break;

                retry += 1;
                taskLog.Info($"Retry attempt #{retry:n0} of {MaxRetryAttempts:n0}");
            }
        }
    }

    async Task ExecuteWithoutGuidance(Func<CancellationToken, Task> callback, CancellationToken cancellationToken)
    {
        await callback(cancellationToken);
    }

    /// <summary>
    /// True means run the action again; false means Ignore or Exclude settled the failure. Fail
    /// surfaces as an exception, not a result.
    /// </summary>
    public static async Task<bool> ShouldRetryExecution(
        IUnitOfWorkExecutor unitOfWorkExecutor,
        ServerTaskId serverTaskId,
        IReadOnlyCollection<string> relatedDocumentIds,
        Exception ex,
        string actionName,
        bool actionIsRequiredToRun,
        Action? callbackOnExclude,
        ITaskLog taskLog,
        bool wasLastAttempt,
        CancellationToken cancellationToken)
    {
        return !await HandleInterruption(unitOfWorkExecutor, serverTaskId, relatedDocumentIds, ex, actionName, actionIsRequiredToRun, callbackOnExclude, taskLog, wasLastAttempt, cancellationToken);
    }

    static async Task<bool> HandleInterruption(
        IUnitOfWorkExecutor unitOfWorkExecutor,
        ServerTaskId serverTaskId,
        IReadOnlyCollection<string> relatedDocumentIds,
        Exception ex,
        string actionName,
        bool actionIsRequiredToRun,
        Action? callbackOnExclude,
        ITaskLog taskLog,
        bool wasLastAttempt,
        CancellationToken cancellationToken)
    {
        var outcomeHasBeenResolved = false;
        // Keeps raising new interruptions until an answer the action can accept arrives.
        while (!outcomeHasBeenResolved)
        {
            // Exclude is offered only when the caller supplied callbackOnExclude.
            var outcome = await Interrupt(
                unitOfWorkExecutor,
                serverTaskId,
                relatedDocumentIds,
                wasLastAttempt,
                actionName,
                callbackOnExclude != null,
                actionIsRequiredToRun,
                taskLog,
                cancellationToken);

            switch (outcome)
            {
                case GuidanceOutcome.Exclude:
                    if (actionIsRequiredToRun)
                    {
                        taskLog.Warn("An interruption was submitted to exclude a machine however this is a required action that must be run on all machines.");
                        // This break leaves only the switch, so a required action gets a fresh
                        // interruption instead of being excluded.
                        break;
                    }

                    // Lets the caller drop the current machine before the failure is treated as
                    // settled.
                    callbackOnExclude?.Invoke();
                    return true;
                case GuidanceOutcome.Fail:
                    // We can not retry this executions as we are unable to determine if the underlying code or tools that we are executing are safe to execute
                    // again.
                    // Throwing the guided failure exception will be bubbled up the task stack and treated as a failed task by the guided failure mode code.
                    throw new ForcedGuidedFailureException(ex);
                case GuidanceOutcome.Ignore:
                    // Ignore follows the same rule as Exclude: refused for required actions,
                    // accepted otherwise without running anything.
                    if (actionIsRequiredToRun)
                    {
                        taskLog.Warn("An interruption was submitted to ignore this action however it is a required action that cannot be ignored.");
                        break;
                    }

                    return true;
                case GuidanceOutcome.Retry:
                    // Ending the loop this way falls through to the false result, which tells the
                    // caller to retry.
                    outcomeHasBeenResolved = true;
                    break;
                default:
                    throw new Exception($"Unknown {nameof(GuidanceOutcome)} '{outcome}'");
            }
        }

        return false;
    }

    /// <summary>
    /// The interruption is created inside one unit of work that returns its id; waiting then
    /// happens in a separate polling service, which returns the outcome the person chose.
    /// </summary>
    static async Task<GuidanceOutcome> Interrupt(
        IUnitOfWorkExecutor unitOfWorkExecutor,
        ServerTaskId serverTaskId,
        IReadOnlyCollection<string> relatedDocumentIds,
        bool wasLastAttempt,
        string actionName,
        bool addExcludeOption,
        bool isRequired,
        ITaskLog taskLog,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var interruptionId = await unitOfWorkExecutor.Execute<
            IDocumentStore<ServerTask, string>,
            IDocumentStore<Deployment, DeploymentId>,
            IDocumentStore<RunbookRun, string>,
            IDocumentStore<Interruption, string>,
            IMediator,
            ILogger,
            string>(async (serverTaskStore, deploymentStore, runbookRunStore, interruptionStore, mediator, logger, ct) =>
            {
                var interruptionService = new InterruptionCreationForGuidanceService(serverTaskStore, deploymentStore, runbookRunStore, interruptionStore, mediator, logger);
                return await interruptionService.RaiseInterruption(serverTaskId,
                    null,
                    relatedDocumentIds,
                    wasLastAttempt,
                    actionName,
                    addExcludeOption,
                    isRequired,
                    taskLog.CorrelationId.ToCorrelationId(),
                    ct);
            },
            cancellationToken, nameof(Interrupt));

        return await new WaitForGuidanceInterruptionService(unitOfWorkExecutor).PollUntilInterruptionCompleted(interruptionId, taskLog, cancellationToken);
    }
}
