/*
 * Sets the maintenance flag on the singleton configuration record, saves it, and publishes a
 * MaintenanceModeChangedEvent carrying the saved value. Handlers of that event pass the value to
 * the maintenance mode tracker, which refreshes its cached flag. The handler returns the updated
 * configuration mapped to a resource.
 */
using Octopus.Core.Features.Maintenance.MessageContracts;
using Octopus.Core.Mapping.Mappings;
using Octopus.Core.Mapping.Mappings.MaintenanceConfigurationMappings;
using Octopus.Core.Model.Maintenance;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using Serilog;

namespace Octopus.Core.Features.Maintenance;

public class ModifyMaintenanceConfigurationCommandHandler : IHandleCommand<ModifyMaintenanceConfigurationCommand, ModifyMaintenanceConfigurationResponse>
{
    private readonly IDocumentStore<MaintenanceConfiguration, string> documentStore;
    private readonly IMediator mediator;
    private readonly ILogger logger;

    public ModifyMaintenanceConfigurationCommandHandler(IDocumentStore<MaintenanceConfiguration, string> documentStore,
        IMediator mediator,
        ILogger logger)
    {
        this.documentStore = documentStore;
        this.mediator = mediator;
        this.logger = logger;
    }

    public async Task<ModifyMaintenanceConfigurationResponse> Handle(ModifyMaintenanceConfigurationCommand command, CancellationToken cancellationToken)
    {
        var maintenanceConfiguration = await documentStore.GetAsync(MaintenanceConfiguration.SingletonId, cancellationToken);

        maintenanceConfiguration.IsInMaintenanceMode = command.IsInMaintenanceMode;

        // Saved before publishing, so the event never announces a value that has not been written.
        await documentStore.Update(maintenanceConfiguration, cancellationToken);

        // The event is published even when the flag did not change; the tracker ignores an
        // unchanged value.
        var @event = new MaintenanceModeChangedEvent(maintenanceConfiguration.IsInMaintenanceMode);
        await mediator.Publish(@event, cancellationToken);
        logger.Debug("{Class} set Maintenance Mode to {IsInMaintenanceMode}", GetType().Name, maintenanceConfiguration.IsInMaintenanceMode);

        // Mapped from the updated entity, so the response reflects the value just saved.
        var resource = maintenanceConfiguration.ToMaintenanceConfigurationResource();

        return new ModifyMaintenanceConfigurationResponse(resource);
    }
}
