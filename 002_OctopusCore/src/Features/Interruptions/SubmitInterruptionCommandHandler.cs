/*
 * Submits a pending interruption for the current user. It checks that the interruption can still
 * be submitted and that the caller is the responsible user. It then writes the supplied answers
 * into the form, validates them and marks the interruption submitted. Next it records an event
 * and, while holding a cluster-wide lock named after the task, saves the interruption before
 * returning its resource. The checks run in a fixed order, so an already submitted interruption
 * reports that first even when someone else is responsible.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Interruptions.MessageContracts;
using Octopus.Core.Mapping.Mappings.InterruptionMappings;
using Octopus.Core.Model;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Forms;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;
using Octopus.Core.Security;
using Octopus.Core.Spaces;
using Octopus.Core.Threading;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.Interruptions;

public class SubmitInterruptionCommandHandler : IHandleCommand<SubmitInterruptionCommand, SubmitInterruptionResponse>
{
    readonly IDocumentStore<Interruption, string> interruptionStore;
    readonly IOctopusPrincipalProvider principalProvider;
    readonly IEventStore eventStore;
    readonly IThrottledClusterWideMutex throttledClusterWideMutex;
    readonly Lazy<ISpacePartition> spacePartition;
    readonly ICreateInterruptionResourceFromInterruption resourceCreator;

    public SubmitInterruptionCommandHandler(
        IDocumentStore<Interruption, string> interruptionStore,
        IOctopusPrincipalProvider principalProvider,
        IEventStore eventStore,
        IThrottledClusterWideMutex throttledClusterWideMutex,
        Lazy<ISpacePartition> spacePartition,
        ICreateInterruptionResourceFromInterruption resourceCreator)
    {
        this.interruptionStore = interruptionStore;
        this.principalProvider = principalProvider;
        this.eventStore = eventStore;
        this.throttledClusterWideMutex = throttledClusterWideMutex;
        this.spacePartition = spacePartition;
        this.resourceCreator = resourceCreator;
    }

    public async Task<SubmitInterruptionResponse> Handle(SubmitInterruptionCommand command, CancellationToken cancellationToken)
    {
        var interruption = await interruptionStore.GetAsync(command.Id, cancellationToken);
        if (!interruption.IsPending)
        {
            throw new DomainException("The interruption has already been submitted.");
        }

        if (string.IsNullOrWhiteSpace(interruption.ResponsibleUserId))
        {
            throw new DomainException("You must take responsibility for this interruption before attempting to submit it.");
        }

        // Ownership is compared as user ids, so only the principal who took responsibility passes;
        // anyone else gets a domain exception before the form is touched.
        if (!interruption.ResponsibleUserId.ToUserId().Equals(principalProvider.UserId))
        {
            throw new DomainException("Someone else has taken responsibility for this interruption, and only they are allowed to submit it.");
        }

        // Result takes precedence over Guidance when both are set, and Instructions and Notes are
        // copied only when one of them is present. With neither, an empty dictionary is passed to
        // UpdateValues.
        var values = new Dictionary<string, string>();
        if (command.Result != null)
        {
            values["Result"] = command.Result;
            values["Instructions"] = command.Instructions;
            values["Notes"] = command.Notes;
        }
        else if (command.Guidance != null)
        {
            values["Guidance"] = command.Guidance;
            values["Instructions"] = command.Instructions;
            values["Notes"] = command.Notes;
        }

        interruption.Form.UpdateValues(values);

        var validateResult = interruption.Form.Validate();
        // Every validation failure is raised together in one AggregateDomainException, and Submit
        // is not reached.
        if (validateResult.Any())
        {
            throw new AggregateDomainException(validateResult.ToArray());
        }

        interruption.Submit();

        // A missing Notes value becomes an empty string, so the suffix below is skipped; notes of
        // "checked" add " with notes: checked" to the event text.
        var notes = (interruption.Form.GetCoercedValue("Notes") ?? string.Empty).ToString();

        var eventBuilder = Event
            .Build(EventCategory.Modified,
                spacePartition.Value.GetSpaceId<Event>())
            .Append("Submitted interruption ")
            .AppendReference(interruption.Title, interruption.Id);

        if (!string.IsNullOrWhiteSpace(notes))
        {
            eventBuilder.Append($" with notes: {notes}");
        }

        // The event is linked to every document the interruption relates to, and it is stored
        // before the interruption itself is written.
        await eventStore.StoreAsync(eventBuilder
            .AlsoRelatesTo(interruption.RelatedDocumentIds)
            .ForModel(interruption), cancellationToken);

        // The lock name is per task, for example "Interruption submission: ServerTasks-1", so only
        // submissions for the same task share a lock.
        var lockName = $"Interruption submission: {interruption.TaskId}";
        var throttleWarning = "Another user is updating interruptions for this task";

        // Acquisition uses CancellationToken.None, so cancelling the request does not abandon the
        // wait for the lock; the throttle warning is passed along with the lock name.
        using (await throttledClusterWideMutex.AcquireAsync(lockName, throttleWarning, CancellationToken.None))
        {
            // The write runs WithoutAuditing, while the submission itself is recorded by the event
            // stored above.
            await interruptionStore
                .WithoutAuditing()
                .Update(interruption, cancellationToken);
        }

        var resource = resourceCreator.Create(interruption);

        return new SubmitInterruptionResponse(resource);
    }
}
