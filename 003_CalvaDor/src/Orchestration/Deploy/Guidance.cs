/*
 * Runs a callback and, when guided failure is switched on, turns each exception into an
 * interruption that a person answers with Fail, Retry or Ignore. Execute picks the path. The
 * guided loop calls Interrupt, which saves an Interruption form in one transaction with the server
 * task marked as having pending interruptions, then polls it every 2000 ms until someone answers.
 * Enabled and RelatedTo only take effect if called before Execute, and related ids are added to
 * every interruption this instance raises. Cancellation is checked before each attempt, before
 * raising an interruption and on each poll.
 */
using System;
using Nevermore;
using Newtonsoft.Json.Linq;
using Octopus.Core.DomainEvents;
using Octopus.Core.DomainEvents.Events;
using Octopus.Core.Model;
using Octopus.Core.Model.Forms;
using Octopus.Core.Model.Logging;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Retention;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Resources;
using static Octopus.Core.Resources.BuiltInTasks;
using CalvaDor.MessageContracts.Features.Forms;
using Octopus.Diagnostics;
using Octopus.Shared.Diagnostics;
using Octopus.Core.Tasks;
using Octopus.Shared.Util;
using Octopus.Time;

namespace CalvaDor.Orchestration.Deploy
{
    public class Guidance : IGuidance
    {
        /// <summary>
        /// These names key the form elements written in RaiseInterruption and read back in
        /// PollUntilInterruptionCompleted, so both sides depend on them; ActionElementName also
        /// prefixes the transaction names.
        /// </summary>
        const string ActionElementName = "Guidance";
        const string NotesElementName = "Notes";

        readonly ITaskContext taskContext;
        readonly IRelationalStore store;
        readonly ISleep sleep;
        /// <summary>
        /// RelatedTo only appends here and nothing in this class clears it, so ids build up across
        /// calls.
        /// </summary>
        readonly ReferenceCollection related = new ReferenceCollection();
        readonly ILogWithContext log = Octopus.Shared.Diagnostics.Log.Octopus();
        /// <summary>
        /// Defaults to false, so Execute runs the callback directly unless Enabled(true) was called
        /// first.
        /// </summary>
        bool manualGuidanceEnabled;
        readonly IDomainEventService eventService;

        public Guidance(ITaskContext taskContext, IRelationalStore store, ISleep sleep, IDomainEventService eventService)
        {
            this.taskContext = taskContext;
            this.store = store;
            this.sleep = sleep;
            this.eventService = eventService;
        }

        public void Enabled(bool isEnabled)
        {
            log.Verbose(isEnabled ? "Guided failure is enabled for this task" : "Guided failure is not enabled for this task");
            manualGuidanceEnabled = isEnabled;
        }

        public void RelatedTo(params string[] documentIds)
        {
            related.AddRange(documentIds);
        }

        public void Execute(Action callback)
        {
            if (manualGuidanceEnabled)
            {
                ExecuteWithGuidance(callback);
                return;
            }
            
            ExecuteWithoutGuidance(callback);
        }

        void ExecuteWithGuidance(Action callback)
        {
            // Counts retries chosen by the user. When it reaches 10, the next interruption is
            // raised as the last attempt and its form has no Retry button.
            var retryAttempt = 0;

            while (true)
            {
                taskContext.EnsureNotCanceled();

                try
                {
                    callback();

                    break;
                }
                catch (Exception ex)
                {
                    log.Error(ex.PrettyPrint());

                    var outcome = Interrupt(ex, retryAttempt == 10);

                    switch (outcome)
                    {
                        case GuidanceOutcome.Fail:
                            // Rethrows the original exception with its stack trace so the caller
                            // sees the real failure.
                            throw;

                        case GuidanceOutcome.Ignore:
                            // Ignore swallows the exception, and Execute returns as if the
                            // callback had succeeded.
                            return;

                        case GuidanceOutcome.Retry:
                            retryAttempt++;
                            // For example, after the third Retry this logs "Retry attempt #3 of
                            // 10" and the loop calls the callback again.
                            log.Info($"Retry attempt #{retryAttempt:n0} of {10:n0}");
                            break;

                        default:
                            throw new Exception(string.Format("Unknown {0} '{1}'", nameof(GuidanceOutcome), outcome));
                    }
                }
            }
        }

        void ExecuteWithoutGuidance(Action callback)
        {
            callback();
        }

        GuidanceOutcome Interrupt(Exception error, bool wasLastAttempt)
        {
            // Cancellation, as returned by UnpackFromContainers, fails at once without asking
            // anyone, so a cancelled task is never left waiting on a form.
            if (error.UnpackFromContainers() is OperationCanceledException)
                return GuidanceOutcome.Fail;

            taskContext.EnsureNotCanceled();

            var interruptionId = RaiseInterruption(wasLastAttempt);
            var outcome = PollUntilInterruptionCompleted(interruptionId);

            return outcome;
        }

        string RaiseInterruption(bool wasLastAttempt)
        {
            using (var transaction = store.BeginTransaction(RetriableOperation.Insert | RetriableOperation.Select, $"{ActionElementName}.{nameof(RaiseInterruption)}"))
            {
                var task = transaction.LoadRequired<ServerTask>(taskContext.TaskId);

                // The interruption carries the current log correlation id and the task id.
                var interruption = new Interruption(task.Description + " requires failure guidance", log.CurrentContext.CorrelationId, taskContext.TaskId);

                interruption.RelatedDocumentIds.Add(task.Id);

                // The tenant is linked only when the task has one.
                if (task.TenantId != null)
                    interruption.RelatedDocumentIds.Add(task.TenantId);

                // Adds the ids collected through RelatedTo.
                interruption.RelatedDocumentIds.AddRange(related);

                interruption.DenormalizeSpecialRelatedDocumentReferences();

                var extraInstructions = wasLastAttempt
                    ? "An operation in the current task failed and the retry limit has been reached. What would you like to do?"
                    : "An operation in the current task failed. What would you like to do?";

                interruption.Form.AddElement("Instructions", new Paragraph(extraInstructions));

                interruption.Form.AddElement(NotesElementName, new TextArea(NotesElementName));

                // The button labels submitted under this element are parsed back into
                // GuidanceOutcome when polling.
                interruption.Form.AddElement(ActionElementName, GetButtons(wasLastAttempt), null, true);

                // The deployment event is raised only when the task arguments carry a deployment
                // id.
                task.Arguments.TryGetValue(Octopus.Core.Resources.BuiltInTasks.Deploy.Arguments.DeploymentId, out var deploymentId);

                if (deploymentId != null)
                {
                    var deployment = transaction.LoadRequired<Deployment>(deploymentId.Value<string>());
                    eventService.RaiseDeploymentEvent(DeploymentEventType.GuidedFailureUserNotified, deployment);
                }

                // The flag update and the insert share one transaction, so both are saved together
                // on Commit or neither is.
                task.HasPendingInterruptions = true;

                transaction.Update(task);
                transaction.Insert(interruption);

                transaction.Commit();

                return interruption.Id;
            }
        }

        /// <summary>
        /// Buttons are built in the order Fail, Retry, Ignore, and Retry is left out on the last
        /// attempt. Each label must match a GuidanceOutcome name, because the chosen label is
        /// parsed back into that enum.
        /// </summary>
        static SubmitButtonGroup GetButtons(bool isLastRetry)
        {
            var buttons = new System.Collections.Generic.List<Button> { new Button("Fail") };

            if (!isLastRetry)
            {
                buttons.Add(new Button("Retry"));
            }

            buttons.Add(new Button("Ignore"));

            return new SubmitButtonGroup(buttons);
        }

        GuidanceOutcome PollUntilInterruptionCompleted(string interruptionId)
        {
            while (true)
            {
                // Sleeps before the first check, so even an answer already given takes at least 2
                // seconds to be seen.
                sleep.For(2000);

                taskContext.EnsureNotCanceled();

                // A new transaction is opened on each poll, and the using block disposes it even
                // when the loop continues.
                using (var transaction = store.BeginTransaction(RetriableOperation.Insert | RetriableOperation.Select, $"{ActionElementName}.{nameof(PollUntilInterruptionCompleted)}"))
                {
                    var interruption = transaction.LoadRequired<Interruption>(interruptionId);

                    // While the form is still pending, the loop keeps waiting with no time limit.
                    // Only cancellation can end the wait without an answer.
                    if (interruption.IsPending) continue;

                    // The parse ignores case, so a submitted "retry" becomes
                    // GuidanceOutcome.Retry.
                    var outcome = (GuidanceOutcome)Enum.Parse(typeof(GuidanceOutcome), (string)interruption.Form.GetCoercedValue(ActionElementName), true);
                    var notes = (string)interruption.Form.GetCoercedValue(NotesElementName);

                    log.Info($"Guidance received: {outcome}");

                    // Notes are logged only when they contain text other than whitespace.
                    if (!string.IsNullOrWhiteSpace(notes))
                    {
                        log.Info("Notes: " + notes);
                    }

                    return outcome;
                }
            }
        }
    }
}
