/*
 * Reacts to an interruption being submitted by publishing a matching event on the core service
 * bus. CreateEvent maps the interruption to a service bus DTO and adds the responsible user when
 * one can be found. It then picks the event type from the DTO's runtime type, and Handle publishes
 * only when an event comes back. Only Guidance and ManualIntervention interruptions can produce an
 * event; other types end the handling with nothing published.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.AntiCorruptionLayer.Mappers;
using Octopus.Core.ExecutionsV2.Infrastructure;
using Octopus.Core.Features.Interruptions.MessageContracts;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.MessageContracts.ServiceBus;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Users;
using Octopus.Core.Resources;

namespace Octopus.Core.Features.Interruptions;

public class PublishInterruptionSubmissionApiEvent : IHandleDomainEvent<InterruptionSubmittedDomainEvent>
{
    readonly ICoreServiceBus coreServiceBus;
    readonly IReadOnlyDocumentStore<User, UserId> userDocumentStore;

    public PublishInterruptionSubmissionApiEvent(ICoreServiceBus coreServiceBus,
        IReadOnlyDocumentStore<User, UserId> userDocumentStore)
    {
        this.coreServiceBus = coreServiceBus;
        this.userDocumentStore = userDocumentStore;
    }

    public async Task Handle(InterruptionSubmittedDomainEvent domainEvent, CancellationToken cancellationToken)
    {
        var publishedEvent = await CreateEvent(domainEvent, cancellationToken);

        // A null event means the interruption type or its DTO has no submitted event, so nothing
        // is sent.
        if (publishedEvent == null)
        {
            return;
        }

        await coreServiceBus.Publish(publishedEvent, cancellationToken);
    }

    async Task<IEvent?> CreateEvent(InterruptionSubmittedDomainEvent domainEvent, CancellationToken cancellationToken)
    {
        // The pattern is true for any type other than these two, and returning early skips the
        // mapping and the user lookup.
        bool interruptionTypeNotSupportedInSubmittedEvent = domainEvent.Interruption.Type is not InterruptionType.Guidance and not InterruptionType.ManualIntervention;
        if (interruptionTypeNotSupportedInSubmittedEvent)
        {
            return null;
        }

        var serviceBusDto = MapFromInterruptionToInterruptionDto.Map(domainEvent.Interruption);

        User? responsibleUser = null;
        if (!string.IsNullOrWhiteSpace(domainEvent.Interruption.ResponsibleUserId))
        {
            responsibleUser = await userDocumentStore.GetOrNullAsync(domainEvent.Interruption.ResponsibleUserId.ToUserId(), cancellationToken);
        }
        // A blank id, or an id with no matching user, leaves ResponsibleUser as the mapper
        // produced it.
        if (responsibleUser != null)
        {
            // The with expression builds a copy of the DTO record with ResponsibleUser replaced,
            // which is why serviceBusDto is reassigned.
            serviceBusDto = serviceBusDto with { ResponsibleUser = MapFromUserToUserDto.Map(responsibleUser) };
        }

        // Each event carries the task id converted to a server task id and the interruption's
        // space id alongside the typed DTO. A DTO of any other type yields null, which Handle
        // treats the same as an unsupported interruption type.
        return serviceBusDto switch
        {
            GuidanceInterruptionDto guidanceInterruption => new GuidanceInterruptionSubmittedEvent(domainEvent.Interruption.TaskId.ToServerTaskId(),
                domainEvent.Interruption.SpaceId,
                guidanceInterruption),
            ManualInterventionInterruptionDto manualInterruption => new ManualInterventionInterruptionSubmittedEvent(domainEvent.Interruption.TaskId.ToServerTaskId(),
                domainEvent.Interruption.SpaceId,
                manualInterruption),
            _ => null
        };
    }
}
