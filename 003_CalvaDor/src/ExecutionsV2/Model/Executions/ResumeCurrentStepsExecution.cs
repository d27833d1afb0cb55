/*
 * Resumes the actions in the deployment plan's current steps that say they should resume, one step
 * at a time in plan order. Start first builds the list of wrapped resumption executions. Progress
 * then groups that list by step, runs the earliest step, and drops that step's entries once it
 * finishes without error. Handle passes an incoming message to the first remaining step and then
 * continues the same loop. The wrapped list is the only state carried between calls. Each nested
 * step runner starts its pending actions in ordinal order, reports a completed or failed step to
 * the planner, and pauses with an executing outcome when an action is still waiting.
 */
namespace CalvaDor.ExecutionsV2.Model.Executions;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MessageContracts.ServiceBus.TinyType;
using Octopus.Core.ExecutionsV2.Planning;
using Orchestration.ServerTasks.Deploy;
using ExecutionProps;
using Cancellation;
using CalvaDor.ExecutionsV2.Model.Executions.Ids;
using NServiceBus;

public class ResumeCurrentStepsExecution
{
    /// <summary>
    /// Private; it chains to the id constructor with a freshly created id, so the list is always
    /// initialised.
    /// </summary>
    ResumeCurrentStepsExecution()
        : this(new ResumeCurrentStepsExecutionId())
    {
    }

    ResumeCurrentStepsExecution(ResumeCurrentStepsExecutionId id)
    {
        Id = id;
        // Starts empty. Only GenerateResumableExecutionsForCurrentSteps adds to it and only
        // RemoveActionsForHandledStep shrinks it.
        WrappedActionResumptionExecutions = new List<TransientErrorDetectionForActionResumptionExecution>();
    }

    public ResumeCurrentStepsExecutionId Id { get; private set; }

    //This holds the list of asked resumed actions that need to run during the whole Resume current step (can have duplicates actions to resume)
    public IList<TransientErrorDetectionForActionResumptionExecution> WrappedActionResumptionExecutions { get; private set; }

    /// <summary>
    /// The public way to build one; the new id is later handed to every wrapper this execution
    /// creates.
    /// </summary>
    public static ResumeCurrentStepsExecution Create() => new(new ());

    public async Task<ExecutionOutcome> Start(StepResumptionExecutionProps props, IExecutionCancellation executionCancellation) 
    {
        // Order matters here: Progress reads WrappedActionResumptionExecutions, which stays empty
        // until this call fills it. If no action should resume, Progress returns Complete at once.
        await GenerateResumableExecutionsForCurrentSteps(props, executionCancellation);
        return await Progress(props, executionCancellation);
    }

    async Task<ExecutionOutcome> Progress(StepResumptionExecutionProps props, IExecutionCancellation executionCancellation)
    {
        var outcomeMessages = new List<IMessage>();
        // The list is regrouped on each pass because it shrinks after every finished step. The
        // first group is always the step holding the lowest remaining ordinal index.
        while (true)
        {
            var stepResumptionExecutions = GenerateStepResumptionExecutions();
            var currentStep = stepResumptionExecutions.FirstOrDefault();
            if (currentStep == null)
            {
                return ExecutionOutcome.Complete().WithMessages(outcomeMessages);
            }

            var result = await currentStep.Start(props, executionCancellation);
            outcomeMessages.AddRange(result.Messages);
            // A step that is still waiting stops the loop and keeps its entries in the list, so a
            // later Handle call can continue that same step.
            if (!result.IsComplete)
            {
                return ExecutionOutcome.Executing().WithMessages(outcomeMessages);
            }

            // A completed step with an error also keeps its entries, and the failure is returned
            // with every message gathered so far.
            if (result.HasError)
            {
                return ExecutionOutcome.Failed(result.ExecutionError).WithMessages(outcomeMessages);
            }

            // Entries are removed only after the step completes without error, so the next pass
            // picks the following step.
            RemoveActionsForHandledStep(currentStep);
        }
    }

    public async Task<ExecutionOutcome> Handle(StepResumptionExecutionProps props, IMessage message, IExecutionCancellation executionCancellation)
    {
        // The message always goes to the earliest remaining step, which is the one Progress last
        // left unfinished.
        var stepResumptionExecutions = GenerateStepResumptionExecutions();
        var currentStep = stepResumptionExecutions.FirstOrDefault();
        if (currentStep == null)
        {
            return ExecutionOutcome.Complete();
        }
        
        var outcome = await currentStep.Handle(props, message, executionCancellation);

        // Any outcome that has not succeeded is returned as it is, and the step's entries stay for
        // the next message.
        if (outcome.HasSucceeded == false)
        {
            return outcome;
        }

        RemoveActionsForHandledStep(currentStep);

        // After the handled step is removed, the remaining steps run as in Start, and the handled
        // outcome's messages are added to the result.
        return (await Progress(props, executionCancellation)).WithMessagesFrom(outcome);
    }

    static PlannedAction GetPlannedAction(StepResumptionExecutionProps props, ActionResumptionExecution currentlyExecutingActionResumptionExecution)
    {
        // Single throws unless exactly one action across all current steps has this ActionId.
        return props.StepExecutionProps.DeploymentPlan.CurrentSteps.SelectMany(s => s.Actions).Single(a => a.ActionId == currentlyExecutingActionResumptionExecution.ActionId);
    }

    TransientErrorDetectionForActionResumptionExecution CreateTransientErrorDetectionAndGuidance(StepResumptionExecutionProps props,
        GuidanceExecutionId guidanceExecutionId,
        ActionResumptionExecution currentlyExecutingActionResumptionExecution)
    {
        // The result is discarded; the call only checks that the action exists in the current
        // steps, because Single throws otherwise.
        _ = GetPlannedAction(props, currentlyExecutingActionResumptionExecution);
        var transientErrorDetectionExecutionId = new TransientErrorDetectionExecutionId();
        var actionFailedGuidanceExecution = new GuidanceForActionResumptionExecution(guidanceExecutionId,
            transientErrorDetectionExecutionId,
            currentlyExecutingActionResumptionExecution);
        // The guidance execution reuses the guidance id that was given to the factory, and the
        // guidance and the wrapper share one new transient-error-detection id. Passing Id links
        // the wrapper back to this execution.
        return new TransientErrorDetectionForActionResumptionExecution(transientErrorDetectionExecutionId, Id, actionFailedGuidanceExecution);
    }

    async Task GenerateResumableExecutionsForCurrentSteps(StepResumptionExecutionProps props, IExecutionCancellation executionCancellation)
    {
        var executionPlan = props.StepExecutionProps.DeploymentPlan;
        var planner = props.StepExecutionProps.DeploymentPlanner;
        // Ordinals count every action across all current steps, starting at 1, including actions
        // that are not resumed. For example, step A's actions get 1 and 2 and step B's first
        // action gets 3, even if action 2 is skipped.
        var ordinalIndex = 1; 
        foreach (var step in executionPlan.CurrentSteps)
        {
            foreach (var action in step.Actions)
            {
                var command = planner.CreateCommand(action);

                var guidanceId = new GuidanceExecutionId();
                var actionResumptionActionExecution =
                    props.ActionResumptionExecutionFactory.Create(guidanceId, ordinalIndex++, step, action);
                // Only actions whose ShouldResume returns true for the planner-built command are
                // wrapped and kept.
                if (await actionResumptionActionExecution.ShouldResume(command, executionCancellation))
                {
                    var transientErrorDetectionForActionResumptionExecution =
                        CreateTransientErrorDetectionAndGuidance(props, guidanceId, actionResumptionActionExecution);

                    WrappedActionResumptionExecutions.Add(transientErrorDetectionForActionResumptionExecution);
                }
            }
        }
    }

    List<StepResumptionExecution> GenerateStepResumptionExecutions()
    {
        // Groups by step id, orders the groups by their smallest ordinal, and orders the actions
        // inside each group by ordinal. For example, A with 1 and 2 plus B with 3 gives A[1,2]
        // then B[3]; duplicate entries fall into the same group.
        var executions = WrappedActionResumptionExecutions.GroupBy(e => e.Execution.Execution.StepId)
            .OrderBy(g => g.Min(x => x.Execution.Execution.OrdinalIndex))
            .Select(g => new StepResumptionExecution(g.OrderBy(x => x.Execution.Execution.OrdinalIndex), g.Key));
        return executions.ToList();
    }

    void RemoveActionsForHandledStep(StepResumptionExecution currentStep)
    {
        // Replaces the list with a new one that drops every entry for that step, duplicates
        // included.
        WrappedActionResumptionExecutions = WrappedActionResumptionExecutions
            .Where(x => x.Execution.Execution.StepId != currentStep.StepId).ToList();
    }

    /// <summary>
    /// Runs one step's resumed actions in ordinal order. Progress is tracked through each wrapper's
    /// IsCompleted, so a runner rebuilt from the list on every call still skips actions that
    /// already finished.
    /// </summary>
    class StepResumptionExecution(IEnumerable<TransientErrorDetectionForActionResumptionExecution> orderedActions, string stepId)
    {
        public string StepId => stepId;

        public async Task<ExecutionOutcome> Start(StepResumptionExecutionProps props, IExecutionCancellation executionCancellation)
        {
            return await Progress(props, executionCancellation);
        }

        public async Task<ExecutionOutcome> Handle(StepResumptionExecutionProps props, IMessage message, IExecutionCancellation executionCancellation)
        {
            // The first unfinished action is the one that was waiting, because Progress starts
            // actions in order and halts at the first one that does not succeed.
            var currentAction = orderedActions.FirstOrDefault(a => a.IsCompleted == false);
            if (currentAction == null)
            {
                return ExecutionOutcome.Complete();
            }
            var actionProps = CreateResumableExecutionProps(props, currentAction);

            var outcome = await currentAction.Handle(actionProps, message, executionCancellation);

            // On success the remaining pending actions run; otherwise Halt either passes an error
            // to the planner or reports that the step is still executing.
            var progressOutcome = outcome.HasSucceeded
                ? await Progress(props, executionCancellation)
                : await Halt(outcome, props, executionCancellation);

            return progressOutcome.WithMessagesFrom(outcome);
        }

        async Task<ExecutionOutcome> Progress(StepResumptionExecutionProps props, IExecutionCancellation executionCancellation)
        {
            var executionProps = props;
            var planner = executionProps.StepExecutionProps.DeploymentPlanner;
            var plannedStep = executionProps.StepExecutionProps.DeploymentPlan.CurrentSteps.Single(s => s.StepId == stepId);
            // Deferred LINQ query, so IsCompleted is checked only when the loop reaches each
            // action.
            var pendingActions = orderedActions.Where(a => a.IsCompleted == false);

            var outcomeMessages = new List<IMessage>();
            foreach (var executionResumptionAction in pendingActions)
            {
                var actionProps = CreateResumableExecutionProps(executionProps, executionResumptionAction);
                var result = await executionResumptionAction.Start(actionProps, executionCancellation);
                outcomeMessages.AddRange(result.Messages);
                // Stops at the first action that does not succeed and leaves the later actions
                // pending.
                if (result.HasSucceeded == false)
                {
                    return (await Halt(result, executionProps, executionCancellation)).WithMessages(outcomeMessages);
                }
            }

            // Reached only when every pending action succeeded, which includes the case where none
            // were pending.
            planner.StepCompleted(plannedStep);

            return ExecutionOutcome.Complete().WithMessages(outcomeMessages);
        }

        ActionResumptionExecutionProps CreateResumableExecutionProps(StepResumptionExecutionProps props, TransientErrorDetectionForActionResumptionExecution action)
        {
            var plannedStep = props.StepExecutionProps.DeploymentPlan.CurrentSteps.Single(s => s.StepId == stepId);
            var plannedAction = plannedStep.Actions.Single(a => a.ActionId == action.Execution.Execution.ActionId);
            // The task log is looked up per step, so every action of the step writes to the same
            // log.
            var actionTaskLog = props.TaskLogFactory.GetTaskLog(plannedStep);

            return new ActionResumptionExecutionProps(props, plannedAction, actionTaskLog);
        }
        
        async Task<ExecutionOutcome> Halt(ExecutionOutcome outcome, StepResumptionExecutionProps props, IExecutionCancellation executionCancellation)
        {
            // An outcome with an error becomes a planner decision; an outcome without one means
            // the action is still running.
            if (outcome.HasError)
            {
                var executionProps = props;
                var plannedStep = executionProps.StepExecutionProps.DeploymentPlan.CurrentSteps.Single(s => s.StepId == stepId);
                return await HandleError(outcome.ExecutionError, plannedStep, props, executionCancellation);
            }
            
            return ExecutionOutcome.Executing();
        }

        async Task<ExecutionOutcome> HandleError(KnownExecutionError actionError, PlannedStep plannedStep, StepResumptionExecutionProps props, IExecutionCancellation executionCancellation)
        {
            //The step failed. tell the planner it failed. if it tells us to we should halt.
            var stepFailedError = await props.StepExecutionProps.DeploymentPlanner.StepFailed(plannedStep, actionError, true, props.TaskLog, executionCancellation);
            // A non-null error from the planner ends the step as failed. Null lets the step report
            // Complete, even though an action failed.
            if (stepFailedError != null)
            {
                return ExecutionOutcome.Failed(stepFailedError);
            }
            return ExecutionOutcome.Complete();
        }
    }
}
