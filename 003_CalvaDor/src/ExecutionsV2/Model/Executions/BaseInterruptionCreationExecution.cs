/*
 * Base for completable dispatcher executions that request a manual intervention: it logs the pause
 * and reads the intervention settings from the evaluated action variables.
 */
using System;
using System.Linq;
using Octopus.Core.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.MessageContracts.Features.Teams;
using Octopus.Variables.Special;

namespace CalvaDor.ExecutionsV2.Model.Executions
{
    public abstract class BaseInterruptionCreationExecution : CompletableGenericExecution<DispatcherExecutionProps>
    {
        protected BaseInterruptionCreationExecution(Guid id)
        {
            Id = id;
        }

        public Guid Id { get; private set; }

        protected void LogOnStart(DispatcherExecutionProps props)
        {
            props.TaskLogForActionAndTarget.Info("Pausing the deployment while manual intervention is requested");
        }

        /// <summary>
        /// Evaluates the variables, then converts each responsible team id string with ToTeamId
        /// into a list, reads the block-concurrent-deployments flag, and turns missing instructions
        /// into an empty string rather than null.
        /// </summary>
        protected InterruptionVariablesDto GetVariables(DispatcherExecutionProps props)
        {
            var variables = props.EvaluateVariables();
            return new InterruptionVariablesDto(
                variables.GetStrings(SpecialVariables.Action.Manual.ResponsibleTeamIds)
                    .Select(x => x.ToTeamId()).ToList(),
                variables.GetFlag(SpecialVariables.Action.Manual.BlockConcurrentDeployments),
                variables.Get(SpecialVariables.Action.Manual.Instructions) ?? "");
        }
    }
}
