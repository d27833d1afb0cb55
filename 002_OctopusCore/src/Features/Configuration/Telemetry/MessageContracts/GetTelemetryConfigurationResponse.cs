/*
 * Carries the telemetry settings resource back to the caller. The handler uses the public
 * constructor, and deserialisation uses the protected one.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources.Telemetry;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Configuration.Telemetry.MessageContracts;

[MessageContract]
public class GetTelemetryConfigurationResponse
{
    public GetTelemetryConfigurationResponse(TelemetryConfigurationResource resource)
    {
        Resource = resource;
    }

    /// <summary>
    /// This is required for deserialisation.
    /// </summary>
    protected GetTelemetryConfigurationResponse()
    {
    }

    /// <summary>
    /// Required marks the resource as mandatory for DataAnnotations validation.
    /// </summary>
    [Required]
    public TelemetryConfigurationResource Resource { get; set; }
}
