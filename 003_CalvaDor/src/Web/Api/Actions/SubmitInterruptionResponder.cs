/*
 * Submits a pending interruption. Within one transaction it checks that the interruption is still
 * pending and that the calling user has taken responsibility for it, binds the request body as
 * form values, validates them, marks the interruption submitted and records an event. It then
 * takes a cluster-wide lock per task to update the task and linked interruptions, saves the
 * interruption, commits, and returns the updated interruption. Each rejected check returns its own
 * bad request and leaves the transaction uncommitted.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Forms;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Spaces;
using Octopus.Core.Threading;
using Octopus.CoreUtilities;
using Octopus.CoreUtilities.Extensions;
using Octopus.Data;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions
{
    public class SubmitInterruptionResponder : CustomActionWithIdResponder<SubmitInterruptionResponder>
    {
        private static readonly OctopusJsonRegistration<InterruptionResource> interruptionRegistration = RegisterReturnedResponse<InterruptionResource>(Nancy.HttpStatusCode.OK);

        /// <summary>
        /// Each failure case has its own registered bad request, so the client sees which check
        /// failed.
        /// </summary>
        private static readonly BadRequestRegistration
            alreadySubmittedRegistration = RegisterBadRequest("The interruption has already been submitted.");

        static readonly BadRequestRegistration
            mustTakeResponsibilityRegistration = RegisterBadRequest("You must take responsibility for this interruption before attempting to submit it.");

        static readonly BadRequestRegistration
            someoneElsesResponsibilityRegistration =
                RegisterBadRequest("Someone else has taken responsibility for this interruption, and only they are allowed to submit it.");

        static readonly BadRequestRegistration invalidFormRegistration = RegisterBadRequest("There were errors with the form.");
        static readonly BadRequestRegistration noRequestBody = RegisterBadRequest("No request body was supplied.");

        private readonly IOctopusRelationalStore store;
        private readonly IEventStore eventStore;
        private readonly IClusterWideMutex clusterWideMutex;
        private readonly ISpacePartition spacePartition;
        private readonly SecureTaskInterruptionActions interruptionActions;

        public SubmitInterruptionResponder(IOctopusRelationalStore store, IEventStore eventStore, IClusterWideMutex clusterWideMutex, ISpacePartition spacePartition, SecureTaskInterruptionActions interruptionActions)
        {
            this.store = store;
            this.eventStore = eventStore;
            this.clusterWideMutex = clusterWideMutex;
            this.spacePartition = spacePartition;
            this.interruptionActions = interruptionActions;
        }

        protected override Permission ActionLevelPermission => Permission.None;

        protected override IResponseProvider ExecuteRegistered(string id)
        {
            // The transaction is created here and disposed on every return path; only the commit
            // inside the mutex block persists anything.
            using (var transaction = store.BeginTransaction(label: "SubmitInterruptionResponder.ExecuteRegistered"))
            {
                var interruption = transaction.LoadRequired<Interruption>(id);

                // The checks run in this order, so an already submitted interruption is reported
                // before any question of responsibility.
                if (!interruption.IsPending)
                    return alreadySubmittedRegistration.Response();

                if (string.IsNullOrWhiteSpace(interruption.ResponsibleUserId))
                    return mustTakeResponsibilityRegistration.Response();

                // Only the user who took responsibility may submit; an unassigned interruption was
                // rejected just above.
                if (interruption.ResponsibleUserId != OctopusPrincipal.Id)
                    return someoneElsesResponsibilityRegistration.Response();

                var formValues = Bind<Dictionary<string, string>>();

                // An empty or absent body is rejected before any form values change.
                if (formValues.None())
                    return noRequestBody.Response();

                var formValuesFromRequest = formValues.Value;
                // Values are written into the form before validation, so Validate sees the
                // submitted values; if validation fails, the changed interruption is not saved.
                interruption.Form.UpdateValues(formValuesFromRequest);

                var validationErrors = interruption.Form.Validate();

                if (validationErrors.Any())
                    return invalidFormRegistration.Response(validationErrors.ToArray());

                // Submit runs only after the form passes validation.
                interruption.Submit();

                // Notes falls back to an empty string when the coerced value is null, so the notes
                // suffix below is skipped.
                var notes = (interruption.Form.GetCoercedValue("Notes") ?? string.Empty).ToString();
                var eventBuilder = Event.Build(EventCategory.Completed, spacePartition.GetSpaceId<Event>())
                    .Append("Submitted interruption ")
                    .AppendReference(interruption.Title, interruption.Id);

                if (!string.IsNullOrWhiteSpace(notes))
                    eventBuilder.Append(" with notes: " + notes);

                // The event is written through the same transaction, so it is stored only if the
                // later commit runs.
                eventStore.Store(transaction.AsSystemRunner(),
                    eventBuilder.AlsoRelatesTo(interruption.RelatedDocumentIds),
                    interruption);

                // The mutex is keyed per task, so concurrent submissions for interruptions of the
                // same task update the task and linked interruptions one at a time. Commit comes
                // before the mutex is released, so the next submission reads the stored changes.
                using (clusterWideMutex.Acquire($"Interruption submission: {interruption.TaskId}", "Another user is updating interruptions for this task", CancellationToken.None))
                {
                    // The task update and the linked interruption update share this transaction,
                    // and the interruption itself is saved after them, all inside the lock.
                    interruptionActions.UpdateTask(interruption, transaction);
                    interruptionActions.UpdateLinkedInterruptions(interruption, transaction);
                    transaction.Update(interruption);
                    transaction.Commit();
                }

                // Maps the submitted interruption in full mode after the commit and the lock
                // release.
                return interruptionRegistration.ReturnOctopusJson(this, ResourceMapper.ConvertTo<InterruptionResource>(interruption, ResourceMapperMode.Full));
            }
        }
    }
}
