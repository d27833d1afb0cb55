/*
 * Runs one planned step's actions against a single deployment target, or against no target, and
 * keeps one child ActionExecution per matching action, executed one at a time in ExecutionOrder.
 * Create builds the children and Start records a start time before running as many pending actions
 * as it can. Handle passes an incoming message to the first unfinished action and, if that action
 * finishes cleanly, carries on with the rest. Progress stops at the first action that is still
 * executing or reports an error, and the collected outcomes are merged with
 * ExecutionOutcome.Aggregate. When a merged outcome is complete, a tracing activity is started
 * from the stored trace parent and span.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using NodaTime;
using NServiceBus;
using Octopus.Core.ExecutionsV2;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Diagnostics.OpenTelemetry;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.OctoParallelForeachExecutions;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.Machines;

namespace CalvaDor.ExecutionsV2.Model.Executions
{
    public class MachineExecution : IOctoParallelExecution<MachineExecutionProps>
    {
        /// <summary>
        /// Backing field for ActionExecutions, filled either by the constructor that Create uses or
        /// on first read through the lazy loader.
        /// </summary>
        private ICollection<ActionExecution>? actionExecutions;
        public MachineExecutionId Id { get; private set; }
        public MachineId InContextDeploymentTargetId { get; private set; }
        public string MachineName { get; private set; }
        public CorrelationId InContextCorrelationId { get; private set; }
        public CorrelationId RootCorrelationId { get; private set; }
        public TraceParent TraceParent { get; private set; }
        public ActivitySpanId SpanId { get; private set; }
        public Instant? StartTime { get; private set; }
        /// <summary>
        /// These two members give IOctoParallelExecution the id string and the correlation id it
        /// needs.
        /// </summary>
        public string OctoParallelExecutionId => Id.Value;
        public CorrelationId OctoParallelCorrelationId => InContextCorrelationId;

        public ICollection<ActionExecution> ActionExecutions
        {
            // Returns the field when it is set, otherwise asks the EF Core lazy loader to fill it.
            // If the field is still null, it returns a new empty list that is not stored, so each
            // such read gets a different list.
            get => actionExecutions ?? LazyLoader.Load(this, ref actionExecutions) ?? new List<ActionExecution>();
            private init => actionExecutions = value;
        }

        public byte[]? DataVersion { get; private set; }

        /// <summary>
        /// Set only by the first constructor, so it stays null for executions built through Create.
        /// </summary>
        public ILazyLoader? LazyLoader { get; }

        /// <summary>
        /// Leaves actionExecutions unset so that the ActionExecutions getter loads the children on
        /// first access through the given lazy loader.
        /// </summary>
        private MachineExecution(
            MachineExecutionId id,
            MachineId? inContextDeploymentTargetId,
            string machineName,
            CorrelationId inContextCorrelationId,
            CorrelationId rootCorrelationId,
            TraceParent traceParent,
            ActivitySpanId spanId,
            ILazyLoader? lazyLoader = null)
        {
            Id = id;
            InContextDeploymentTargetId = inContextDeploymentTargetId;
            MachineName = machineName;
            InContextCorrelationId = inContextCorrelationId;
            RootCorrelationId = rootCorrelationId;
            TraceParent = traceParent;
            SpanId = spanId;
            LazyLoader = lazyLoader;
        }

        /// <summary>
        /// Used by Create: assigns the children directly and leaves LazyLoader null.
        /// </summary>
        private MachineExecution(
            MachineExecutionId id,
            MachineId? inContextDeploymentTargetId,
            string machineName,
            CorrelationId inContextCorrelationId,
            CorrelationId rootCorrelationId,
            IList<ActionExecution> actionExecutions,
            TraceParent traceParent,
            ActivitySpanId spanId)
        {
            Id = id;
            InContextDeploymentTargetId = inContextDeploymentTargetId;
            MachineName = machineName;
            InContextCorrelationId = inContextCorrelationId;
            RootCorrelationId = rootCorrelationId;
            ActionExecutions = actionExecutions;
            TraceParent = traceParent;
            SpanId = spanId;
        }

        /// <summary>
        /// Only actions whose target context matches the target id (null when there is no target)
        /// get a child. The index counts matching actions only: with actions A, B and C where only
        /// A and C match, they get 0 and 1. Each child's trace parent pairs this execution's trace
        /// id with spanId, and each child gets a new random span id of its own.
        /// </summary>
        public static MachineExecution Create(
            PlannedStep plannedStep,
            ExecutionsDeploymentTarget? inContextDeploymentTarget,
            string machineName,
            CorrelationId inContextCorrelationId,
            CorrelationId rootCorrelationId,
            TraceParent traceParent,
            ActivitySpanId spanId)
        {
            // Create and configure one child of type ActionExecution for each action in the step
            var actionExecutions = plannedStep.Actions
                                              .Where(action => action.MatchesTargetContext(inContextDeploymentTarget?.Id))
                                              .Select((action, index) => ActionExecution.Create(index, action.ActionId, inContextDeploymentTarget, new(traceParent.TraceId, spanId), ActivitySpanId.CreateRandom()))
                                              .ToList();

            // The target id is converted to a MachineId, or stays null when no target was given.
            return new(
                new(),
                inContextDeploymentTarget?.Id.ToMachineId(),
                machineName,
                inContextCorrelationId,
                rootCorrelationId,
                actionExecutions,
                traceParent,
                spanId);
        }

        /// <summary>
        /// A message without a MachineExecutionId, either because it lacks the interface or because
        /// the value is null, is accepted only if it is an executions broadcast; any other such
        /// message throws. A message that carries an id is accepted only when that id equals Id.
        /// </summary>
        public bool ShouldHandleMessage(IMessage message)
        {
            return message is not ICanHaveMachineExecutionId canHaveMachineExecutionId || canHaveMachineExecutionId.MachineExecutionId == null
                       ? message.IsExecutionsBroadcastMessage()
                             ? true
                             : throw new InvalidOperationException("This should not happen! " + message.GetType().Name + " must implement ICanHaveMachineExecutionId and have a MachineExecutionId.")
                       : Id == canHaveMachineExecutionId.MachineExecutionId;
        }

        public async Task<ExecutionOutcome> Start(MachineExecutionProps machineExecutionProps, IExecutionCancellation executionCancellation)
        {
            // The start time is recorded before any action runs so that the completion activity
            // can begin at it.
            StartTime = machineExecutionProps.StepExecutionProps.Clock.GetCurrentInstant();
            Activity.Current?.SetTag("octopus.tasks.machine.id", InContextDeploymentTargetId);
            var outcome = await Progress(machineExecutionProps, executionCancellation);
            CreateMachineExecutionActivityIfComplete(machineExecutionProps, outcome);
            return outcome;
        }

        public async Task<ExecutionOutcome> Handle(MachineExecutionProps machineExecutionProps, IMessage message, IExecutionCancellation executionCancellation)
        {
            // Messages always go to the unfinished action with the lowest ExecutionOrder. A
            // message that arrives when every action is complete throws.
            var actionExecution = ActionExecutions.OrderBy(a => a.ExecutionOrder).FirstOrDefault(ac => !ac.IsCompleted);
            if (actionExecution == null)
                throw new InvalidOperationException("This should not happen! We must have an execution that is not completed at this stage");
            var actionExecutionProps = GetActionExecutionProps(machineExecutionProps);
            var result1 = await actionExecution.Handle(actionExecutionProps, message, executionCancellation);
            var executionResults = new List<ExecutionOutcome>(1) { result1 };

            // if we succeeded, execute anything that has not been completed
            if (result1 is { IsComplete: true, HasError: false })
            {
                // Runs the remaining actions only when the handled action completed without error.
                // If it is still executing or has failed, the later actions wait, and only its own
                // outcome is aggregated.
                var nextResults = await Progress(machineExecutionProps, executionCancellation);
                executionResults.Add(nextResults);
            }

            var aggregatedResult = AggregateOutcomes(machineExecutionProps, executionResults);
            CreateMachineExecutionActivityIfComplete(machineExecutionProps, aggregatedResult);
            return aggregatedResult;
        }

        /// <summary>
        /// Does nothing until the aggregated outcome is complete. The object returned by
        /// StartExecutionActivity is disposed when this method returns, straight after it is
        /// created.
        /// </summary>
        void CreateMachineExecutionActivityIfComplete(MachineExecutionProps machineExecutionProps, ExecutionOutcome aggregatedResult)
        {
            if (!aggregatedResult.IsComplete)
            {
                return;
            }

            // Handle can complete an execution whose Start never ran on this instance. In that
            // case a warning is logged and the current clock time is used as the activity's start.
            if (StartTime is null)
                machineExecutionProps.StepExecutionProps.Logger.ForContext<MachineExecution>()
                     .Warning("MachineExecution Completed with no start time: {MachineExecutionId}", Id);
            using var _ = ProcessExecutionActivitySource.StartExecutionActivity(TraceParent, SpanId, nameof(MachineExecution), StartTime ?? machineExecutionProps.StepExecutionProps.Clock.GetCurrentInstant());
        }

        /// <summary>
        /// Starts pending actions in order and stops after one that is still executing or has an
        /// error. Example: three pending actions, where the first completes and the second returns
        /// Executing, gives two outcomes to aggregate, and the third is not started.
        /// </summary>
        public async Task<ExecutionOutcome> Progress(MachineExecutionProps machineExecutionProps, IExecutionCancellation executionCancellation)
        {
            var completed = new List<ExecutionOutcome>();
            foreach (var action in ActionExecutions.OrderBy(a => a.ExecutionOrder).Where(a => !a.IsCompleted))
            {
                // get the execution props for the action
                var actionExecutionProps = GetActionExecutionProps(machineExecutionProps);
                var outcome = await action.Start(actionExecutionProps, executionCancellation);
                completed.Add(outcome);
                if (outcome.Status == ExecutionStatus.Executing || outcome.HasError)
                    break;
            }

            return AggregateOutcomes(machineExecutionProps, completed);
        }

        /// <summary>
        /// The props argument is not used, and only the collected outcomes are merged.
        /// </summary>
        ExecutionOutcome AggregateOutcomes(MachineExecutionProps machineExecutionProps, List<ExecutionOutcome> executionResults)
        {
            return ExecutionOutcome.Aggregate(executionResults.ToArray());
        }

        /// <summary>
        /// A new props object for each action, carrying this execution's id, target id and both
        /// correlation ids alongside the machine props.
        /// </summary>
        ActionExecutionProps GetActionExecutionProps(MachineExecutionProps machineExecutionProps)
        {
            return new(machineExecutionProps, Id, InContextDeploymentTargetId, InContextCorrelationId, RootCorrelationId);
        }
    }
}
