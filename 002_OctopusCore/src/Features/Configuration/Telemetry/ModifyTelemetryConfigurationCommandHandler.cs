/*
 * Turns telemetry reporting on or off. A license that enforces telemetry blocks disabling.
 * Otherwise the stored "telemetry" document gets the new flag, and any show-as-new date not yet
 * past is cut to the current time. The document is then saved and read back for the response.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Configuration.Telemetry.MessageContracts;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Mapping.Mappings.TelemetryConfigurationMappings;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Telemetry;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using Octopus.Time;

namespace Octopus.Core.Features.Configuration.Telemetry;

public class ModifyTelemetryConfigurationCommandHandler(
    IDocumentStore<TelemetryConfiguration, string> telemetryConfigurationDocumentStore,
    ILicenseChecker licenseChecker,
    IClock clock) : IHandleCommand<ModifyTelemetryConfigurationCommand, ModifyTelemetryConfigurationResponse>
{
    public async Task<ModifyTelemetryConfigurationResponse> Handle(ModifyTelemetryConfigurationCommand command, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;

        // This check runs before any read or write, so a refused request changes nothing. Enabling
        // is never blocked here.
        if (licenseChecker.IsTelemetryEnforced && command.Enabled == false)
        {
            throw new DomainException("Telemetry reporting cannot be disabled due to the conditions of your current license. For license upgrade options, please contact sales@vendor.example.");
        }

        var now = clock.GetLocalTime();

        var config = await telemetryConfigurationDocumentStore.GetAsync("telemetry", cancellationToken);

        config.Enabled = command.Enabled;

        // For example, a date a week ahead becomes now, ending the show-as-new window. A date
        // already past stays as it is.
        if (config.ShowAsNewUntil >= now)
            config.ShowAsNewUntil = now;

        await telemetryConfigurationDocumentStore.Update(config, cancellationToken);

        // The document is read again after Update, so the response reflects the stored state.
        return new ModifyTelemetryConfigurationResponse((await telemetryConfigurationDocumentStore.GetAsync("telemetry", cancellationToken)).ToTelemetryConfigurationResource(licenseChecker));
    }
}
