/*
 * Turns global maintenance mode on and off around work that needs it, and remembers whether it was
 * already on. EnterMaintenanceModeIfRequired reads the singleton MaintenanceConfiguration, sends a
 * modify command only when the mode is off, and returns the earlier value. Passing that value to
 * ExitMaintenanceModeIfRequired leaves the mode on if it was on before and switches it off
 * otherwise.
 */
using Octopus.Core.Features.Maintenance.MessageContracts;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Maintenance;
using Octopus.Core.Persistence;
using Octopus.Data;
using CalvaDor.Extensibility.Mediator;
using Octopus.TinyTypes;

namespace CalvaDor.Orchestration.ServerTasks.Migrations.Util;

public class MaintenanceModeHelper(IUnitOfWorkExecutor unitOfWorkExecutor) : IMaintenanceModeHelper
{
    public async Task<bool> EnterMaintenanceModeIfRequired(CancellationToken cancellationToken)
    {
        return await unitOfWorkExecutor.Execute<IDocumentStore<MaintenanceConfiguration, string>, IMediator, bool>(
            async (documentStore, mediator, ct) =>
            {
                var maintenanceMode = await documentStore.GetAsync(MaintenanceConfiguration.SingletonId, ct);
                var existingValue = maintenanceMode.IsInMaintenanceMode;

                if (maintenanceMode.IsInMaintenanceMode)
                    return existingValue;

                var command = new ModifyMaintenanceConfigurationCommand(true);
                await mediator.Do(command, ct);

                return existingValue;
            }, cancellationToken);
    }

    public async Task ExitMaintenanceModeIfRequired(CancellationToken cancellationToken,
        bool? previousMaintenanceModeValue = null)
    {
        // Only a remembered true skips the exit; null and false both send the command that turns
        // maintenance mode off.
        if (previousMaintenanceModeValue is true)
            return;

        await unitOfWorkExecutor.Execute<IMediator>(async (mediator, ct) =>
        {
            var command = new ModifyMaintenanceConfigurationCommand(false);
            await mediator.Do(command, ct);
        }, cancellationToken);
    }
}
