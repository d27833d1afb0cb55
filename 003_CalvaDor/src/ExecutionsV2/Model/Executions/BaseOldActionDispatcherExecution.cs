/*
 * Base for dispatcher executions built by a parameterless factory, adding a helper that registers
 * sensitive variable values with the task log.
 */
using Octopus.Diagnostics;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.Executions.Ids;

namespace CalvaDor.ExecutionsV2.Model.Executions
{
    public abstract class BaseOldActionDispatcherExecution : BaseDispatcherExecution
    {
        public delegate BaseOldActionDispatcherExecution Factory();
        
        protected BaseOldActionDispatcherExecution(DispatcherExecutionId id) : base(id)
        {
        }

        /// <summary>
        /// Evaluates the action's variables for the current deployment target and hands their
        /// sensitive values to the action-and-target task log.
        /// </summary>
        protected static void RegisterSensitiveValues(DispatcherExecutionProps props)
        {
            var sensitiveValues = props.ActionCommand.GetVariables(props.StepExecutionProps.TagTesterFactory, props.DeploymentTarget).GetSensitiveValues();
            props.TaskLogForActionAndTarget.WithSensitiveValues(sensitiveValues);
        }
    }
}
