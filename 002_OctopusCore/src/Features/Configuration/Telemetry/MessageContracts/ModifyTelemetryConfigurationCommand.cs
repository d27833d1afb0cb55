/*
 * Command that inherits every telemetry resource field, so its handler reads Enabled straight off
 * the command.
 */
using Octopus.Core.Resources.Telemetry;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Configuration.Telemetry.MessageContracts;

[MessageContract]
public class ModifyTelemetryConfigurationCommand :
    TelemetryConfigurationResource,
    ICommand<ModifyTelemetryConfigurationCommand, ModifyTelemetryConfigurationResponse>,
    ISystemScoped
{
}
