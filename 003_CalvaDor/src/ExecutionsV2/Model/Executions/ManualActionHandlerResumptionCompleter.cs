/*
 * Turns a submitted manual intervention into an ExecutionOutcome when the step resumes. Complete
 * fails when the interruption has neither a proceed nor an abort decision. Otherwise it stores
 * output variables describing the responder, their notes and the decision. It then fails if the
 * decision was to abort, and otherwise returns the outcome of storing the variables.
 */
using System;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.ExecutionsV2.Model.ServerTasks;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Manual;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace CalvaDor.ExecutionsV2.Model.Executions
{
    public class ManualActionHandlerResumptionCompleter
    {
        public ExecutionOutcome Complete(
            ITaskLog taskLog,
            ActionCommand actionCommand,
            BaseTagTesterFactory tagTesterFactory,
            ExecutionsManualInterventionInterruption interruption
            )
        {
            taskLog.Verbose("Resuming after completion");
            if (!interruption.CanProceed.HasValue)
            {
                return ExecutionOutcome.Failed(KnownExecutionError.CreateGeneralError($"Interruption '{interruption.Id}' is submitted, but does not have a valid state i.e. 'Proceed' or 'Abort'"));
            }

            // Variables are stored before the decision is checked, so an aborted intervention
            // still records its responder, notes and Approved value. On abort, the failure
            // replaces any storage outcome.
            var outcome = StoreOutputVariables(taskLog, actionCommand, tagTesterFactory, interruption);
            if (!interruption.CanProceed.Value)
            {
                // This is in case someone pauses this step for some other reason and then later on the Manual Intervention message gets called
                return ExecutionOutcome.Failed(KnownExecutionError.Create(new ManualActionAbortedException("The user did not complete the manual step")));
            }
            return outcome;
        }

        private ExecutionOutcome StoreOutputVariables(
            ITaskLog taskLog,
            ActionCommand actionCommand,
            BaseTagTesterFactory tagTesterFactory,
            ExecutionsManualInterventionInterruption interruption)
        {
            var outputVariableCollection = new OutputVariableCollection();

            if (interruption.ResponsibleUser != null)
            {
                var user = interruption.ResponsibleUser;
                // The display name falls back to the username when it is blank. Completed is
                // written with the round-trip "O" pattern.
                taskLog.Info($"Submitted by: { (!string.IsNullOrWhiteSpace(user.DisplayName) ? user.DisplayName : user.Username) } at {interruption.Completed:O}");

                outputVariableCollection.Add(new OutputVariable(SpecialVariables.Action.Manual.Output.ResponsibleUser.Id, user.Id));
                outputVariableCollection.Add(new OutputVariable(SpecialVariables.Action.Manual.Output.ResponsibleUser.Username, user.Username));
                outputVariableCollection.Add(new OutputVariable(SpecialVariables.Action.Manual.Output.ResponsibleUser.DisplayName, user.DisplayName));
                outputVariableCollection.Add(new OutputVariable(SpecialVariables.Action.Manual.Output.ResponsibleUser.EmailAddress, user.EmailAddress));
            }

            // Notes are logged and stored only when they contain something other than whitespace.
            if (!string.IsNullOrWhiteSpace(interruption.Notes))
            {
                taskLog.Info($"Notes: {interruption.Notes}");
                outputVariableCollection.Add(new OutputVariable(SpecialVariables.Action.Manual.Output.Notes, interruption.Notes));
            }

            // Approved is always added. Because Complete has already checked that CanProceed has a
            // value, the text is the bool's string form, "True" or "False".
            outputVariableCollection.Add(new OutputVariable(SpecialVariables.Action.Manual.Output.Approved, interruption.CanProceed.ToString()));

            // The call returns an exception on failure and null on success, and each case is
            // turned into a failed or a completed outcome.
            var outputVariablesException = actionCommand.StoreOutputVariables(outputVariableCollection, tagTesterFactory, taskLog);
            return outputVariablesException == null ? ExecutionOutcome.Complete() : ExecutionOutcome.Failed(KnownExecutionError.Create(outputVariablesException));
        }
    }
}
