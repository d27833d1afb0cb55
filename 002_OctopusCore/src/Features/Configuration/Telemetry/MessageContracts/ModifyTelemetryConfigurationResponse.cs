/*
 * Returns the telemetry settings as stored after a modify. The handler fills it from a fresh read,
 * and the protected constructor serves deserialisation.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources.Telemetry;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Configuration.Telemetry.MessageContracts;

[MessageContract]
public class ModifyTelemetryConfigurationResponse
{
    public ModifyTelemetryConfigurationResponse(TelemetryConfigurationResource resource)
    {
        Resource = resource;
    }

    /// <summary>
    /// This is required for deserialisation.
    /// </summary>
    protected ModifyTelemetryConfigurationResponse()
    {
    }

    /// <summary>
    /// Required marks the resource as mandatory for DataAnnotations validation.
    /// </summary>
    [Required]
    public TelemetryConfigurationResource Resource { get; set; }
}
