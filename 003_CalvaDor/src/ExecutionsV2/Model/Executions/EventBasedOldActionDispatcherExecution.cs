/*
 * Runs server-side actions by wrapping them in a guidance execution. StartInternal registers
 * sensitive values and contributes the action's execution-context output variables with the Server
 * location. It then asks the step's ServerActionHandlerExecutionsFactory for a handler execution
 * and wraps that in a GuidanceForOldActionDispatcherExecution. The wrapper is kept in
 * GuidanceExecution and started. HandleInternal forwards every message to that wrapper, so Start
 * must have succeeded before any message is handled.
 */
using System.Threading.Tasks;
using NServiceBus;
using Octopus.Core.Model.Exceptions;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.Executions.Ids;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch;

namespace CalvaDor.ExecutionsV2.Model.Executions
{
    public class EventBasedOldActionDispatcherExecution : BaseOldActionDispatcherExecution
    {
        protected EventBasedOldActionDispatcherExecution(DispatcherExecutionId id) : base(id)
        {
        }

        public GuidanceForOldActionDispatcherExecution? GuidanceExecution { get; set; }

        public static EventBasedOldActionDispatcherExecution Create()
        {
            return new EventBasedOldActionDispatcherExecution(new DispatcherExecutionId());
        }

        protected override async Task<ExecutionOutcome> StartInternal(DispatcherExecutionProps dispatcherExecutionProps, IExecutionCancellation executionCancellation)
        {
            RegisterSensitiveValues(dispatcherExecutionProps);
            
            dispatcherExecutionProps.ActionCommand.ContributeExecutionContextOutputVariablesForAction(Octopus.Variables.Special.SpecialVariables.Action.ExecutionContext.ExecutionLocation.Server, dispatcherExecutionProps.DeploymentTarget, null, dispatcherExecutionProps.TaskLogForActionAndTarget, dispatcherExecutionProps.StepExecutionProps.TagTesterFactory);

            var result = CreateServerActionHandlerExecution(dispatcherExecutionProps);
            // A factory error, such as an unsupported action type, fails the start at once and
            // leaves GuidanceExecution null.
            if (result.HasError)
            {
                return ExecutionOutcome.Failed(result.Error);
            }

            var serverActionHandlerExecution = result.Value;
            
            GuidanceExecution = new GuidanceForOldActionDispatcherExecution(new GuidanceExecutionId(), 
                serverActionHandlerExecution);
            
            return await GuidanceExecution.Start(dispatcherExecutionProps, executionCancellation) ;
        }

        protected override async Task<ExecutionOutcome> HandleInternal(DispatcherExecutionProps dispatcherExecutionProps, IMessage message, IExecutionCancellation executionCancellation)
        {
            // GuidanceExecution is null when Handle is reached before Start, or after a Start that
            // failed at the factory step; both cases throw DomainException.
            if (GuidanceExecution == null)
            {
                throw new DomainException("If the dispatcher execution is not completed, the Guidance execution must not be null");
            }

            return await GuidanceExecution.Handle(dispatcherExecutionProps, message, executionCancellation);
        }

        /// <summary>
        /// Builds a NotSupportedException error whose message names the action's ActionType.
        /// </summary>
        static KnownExecutionError GetActionNotSupportedExecutionError(DispatcherExecutionProps dispatcherExecutionProps)
        {
            return KnownExecutionError.Create(new System.NotSupportedException("Action (" + dispatcherExecutionProps.ActionCommand.Action.ActionType + ") is not currently supported with the Resilient Execution pipeline"));
        }

        /// <summary>
        /// Defers to the factory held on the step execution props, so which actions are supported
        /// depends on that factory.
        /// </summary>
        static Result<ServerActionHandlerExecution> CreateServerActionHandlerExecution(DispatcherExecutionProps dispatcherExecutionProps)
        {
            return dispatcherExecutionProps.StepExecutionProps.ServerActionHandlerExecutionsFactory.CreateServerActionHandlerExecution(dispatcherExecutionProps);
        }
    }
}
