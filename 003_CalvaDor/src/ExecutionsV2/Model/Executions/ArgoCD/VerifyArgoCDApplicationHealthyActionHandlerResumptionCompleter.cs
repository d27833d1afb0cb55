/*
 * Turns a finished Argo CD application sync interruption into the step's outcome. Complete fails
 * at once for an interruption still marked Submitted. Otherwise it calls StoreOutputVariables,
 * which records the mapped outcome as an output variable, logs a matching line and reports whether
 * storing succeeded. Complete then decides by outcome: Approved returns the storing result,
 * Superseded and TimedOut fail with a VerifyArgoCDApplicationHealthyException, and anything else
 * fails with an ArgumentOutOfRangeException.
 */
using System;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.Executions.Ids;
using CalvaDor.ExecutionsV2.Model.ServerTasks;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using Octopus.Core.ExecutionsV2.Planning;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.ArgoCD;
using Octopus.Variables.Special;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using Octopus.Variables;
using Octopus.Core.ExecutionsV2.AntiCorruptionLayer.Mappers;

namespace CalvaDor.ExecutionsV2.Model.Executions.ArgoCD
{
    public class VerifyArgoCDApplicationHealthyActionHandlerResumptionCompleter
    {
        public ExecutionOutcome Complete(ITaskLog taskLog,
            ActionCommand actionCommand,
            BaseTagTesterFactory tagTesterFactory,
            ExecutionsArgoCDApplicationSyncInterruption interruption)
        {
            // Submitted means the interruption has no final outcome yet, so nothing is stored or
            // logged.
            if (interruption.Outcome == ExecutionVerifyArgoCDApplicationHealthyOutcome.Submitted)
            {
                return ExecutionOutcome.Failed(KnownExecutionError.CreateGeneralError(
                    $"Interruption '{interruption.Id}' is submitted, but does not have a known outcome"));
            }

            // Storing happens for every outcome except Submitted, including the failing ones; for
            // Superseded and TimedOut a storing failure is not reported, because the switch
            // returns its own Failed outcome.
            var storedOutputVariables = StoreOutputVariables(taskLog, actionCommand, tagTesterFactory, interruption);


            // Example: a TimedOut interruption stores the mapped TimedOut value, logs its message
            // as a warning if it has one, and fails with the timeout message. A null Outcome falls
            // to the last arm with an empty value in "Unknown outcome: ".
            return interruption.Outcome switch
            {
                ExecutionVerifyArgoCDApplicationHealthyOutcome.Approved => storedOutputVariables,
                ExecutionVerifyArgoCDApplicationHealthyOutcome.Superseded => ExecutionOutcome.Failed(
                        KnownExecutionError.Create(new VerifyArgoCDApplicationHealthyException(
                            "Argo CD changes have been superseded by another deployment"))),
                ExecutionVerifyArgoCDApplicationHealthyOutcome.TimedOut => ExecutionOutcome.Failed(
                        KnownExecutionError.Create(new VerifyArgoCDApplicationHealthyException(
                            "Argo CD applications failed to sync and report as healthy within the timeout period"))),
                _ => ExecutionOutcome.Failed(
                        KnownExecutionError.Create(new ArgumentOutOfRangeException(
                            $"Unknown outcome: {interruption.Outcome}")))
            };
        }

        private ExecutionOutcome StoreOutputVariables(ITaskLog taskLog,
            ActionCommand actionCommand,
            BaseTagTesterFactory tagTesterFactory,
            ExecutionsArgoCDApplicationSyncInterruption interruption)
        {
            var outputVariables = new OutputVariableCollection();
            // GetValueOrDefault is used because Outcome is nullable; a null outcome is stored as
            // the mapping of the enum's default value.
            outputVariables.Add(new OutputVariable(
                SpecialVariables.Action.ArgoCD.Output.VerifyArgoApplicationSyncResult,
                ExecutionVerifyArgoCDApplicationHealthyOutcomeMapper.Map(interruption.Outcome.GetValueOrDefault())));

            switch (interruption.Outcome)
            {
                case ExecutionVerifyArgoCDApplicationHealthyOutcome.Approved:
                    taskLog.Info("All Argo CD applications are synced and healthy");
                    break;

                case ExecutionVerifyArgoCDApplicationHealthyOutcome.Superseded:
                    // The interruption message is only logged when present; there is no fallback
                    // text for Superseded.
                    if (interruption.Message != null) taskLog.Warn(interruption.Message);
                    break;

                case ExecutionVerifyArgoCDApplicationHealthyOutcome.TimedOut:
                    if (interruption.Message != null) taskLog.Warn(interruption.Message);
                    break;

                // Reached for a null or any other unlisted outcome; Complete later fails these
                // through its last switch arm.
                default:
                    taskLog.Warn("The verify Argo CD application is healthy check completed without reporting a result");
                    break;
            }


            // StoreOutputVariables returns an exception rather than throwing; a null result means
            // the variables were stored.
            var storeOutputVariableException =

                actionCommand.StoreOutputVariables(outputVariables, tagTesterFactory, taskLog);

            return storeOutputVariableException == null
                ? ExecutionOutcome.Complete()
                : ExecutionOutcome.Failed(KnownExecutionError.Create(storeOutputVariableException));
        }
    }
}
