/*
 * Creates a project trigger from a command. Handle validates the command, allocates a store id,
 * and builds the trigger from the command's name, project, space, mapped filter and action, and
 * disabled flag. It then saves the trigger, returns a resource view of it, and publishes a created
 * event naming the acting user. Each step uses the result of the one before, so the order inside
 * Handle matters.
 */
using Octopus.Core.Features.ProjectTriggers.Mapping;
using Octopus.Core.Features.ProjectTriggers.MessageContracts;
using Octopus.Core.Features.ProjectTriggers.Validation;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.Persistence;
using Octopus.Core.Resources.Triggers.Events;
using Octopus.Core.Security;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.ProjectTriggers;
using ProjectTrigger = Octopus.Core.Model.Projects.ProjectTrigger.ProjectTrigger;

namespace Octopus.Core.Features.ProjectTriggers;

public class CreateProjectTriggerCommandHandler :
    IHandleCommand<CreateProjectTriggerCommand, CreateProjectTriggerResponse>
{
    readonly IDocumentStore<ProjectTrigger, string> projectTriggerStore;
    readonly ICreateProjectTriggerResourceFromProjectTrigger resourceCreator;
    readonly TriggerCommandValidationRunner triggerValidationRunner;
    readonly IOctopusPrincipalProvider octopusPrincipalProvider;
    readonly IMediator mediator;

    public CreateProjectTriggerCommandHandler(
        IDocumentStore<ProjectTrigger, string> projectTriggerStore,
        ICreateProjectTriggerResourceFromProjectTrigger resourceCreator,
        TriggerCommandValidationRunner triggerValidationRunner,
        IOctopusPrincipalProvider octopusPrincipalProvider,
        IMediator mediator)
    {
        this.projectTriggerStore = projectTriggerStore;
        this.resourceCreator = resourceCreator;
        this.triggerValidationRunner = triggerValidationRunner;
        this.octopusPrincipalProvider = octopusPrincipalProvider;
        this.mediator = mediator;
    }

    public async Task<CreateProjectTriggerResponse> Handle(CreateProjectTriggerCommand command,
        CancellationToken cancellationToken)
    {
        // Validation runs before an id is allocated or anything is written to the store.
        await triggerValidationRunner.Validate(command, cancellationToken);

        var projectTriggerId = await projectTriggerStore.AllocateId(cancellationToken);

        var projectTrigger = new ProjectTrigger(
            projectTriggerId.ToProjectTriggerId(),
            command.Name,
            command.ProjectId,
            command.SpaceId,
            command.Filter.ToTriggerFilter(),
            command.Action.ToTriggerAction(),
            command.IsDisabled,
            "");

        // Normalizes the description: null or empty becomes string.Empty, and any other value is
        // passed through unchanged. For example, a null Description is stored as an empty string.
        projectTrigger.ChangeDescription(!string.IsNullOrEmpty(command.Description) ? command.Description : string.Empty);

        // This runs before the Add below, so the stored trigger starts with its last-run state
        // cleared.
        projectTrigger.ResetLastRun();

        await projectTriggerStore.Add(projectTrigger, cancellationToken);

        var projectTriggerResource = resourceCreator.Create(projectTrigger);

        // The event is published only after Add has completed. It carries the space, the new
        // trigger id and the current principal's user id.
        var projectTriggerCreatedEvent = new ProjectTriggerCreatedEvent(projectTrigger.SpaceId, projectTrigger.ProjectTriggerId, octopusPrincipalProvider.UserId);
        await mediator.Publish(projectTriggerCreatedEvent, cancellationToken);

        return new CreateProjectTriggerResponse(projectTriggerResource);
    }
}
