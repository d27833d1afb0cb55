/*
 * Defines the parameterless request for the trace file export settings and the reply that carries
 * whether export is on, its storage cap in megabytes and its retention in days.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Configuration.OpenTelemetry.MessageContracts;

[MessageContract]
public class GetOpenTelemetryTraceFileExportConfigurationRequest : IRequest<GetOpenTelemetryTraceFileExportConfigurationRequest, GetOpenTelemetryTraceFileExportConfigurationResponse>,
                                                                   ISystemScoped
{
}

[MessageContract]
public class GetOpenTelemetryTraceFileExportConfigurationResponse
{
    public GetOpenTelemetryTraceFileExportConfigurationResponse(bool enabled, int maxStorageSizeMegabytes, int retentionDays)
    {
        Enabled = enabled;
        MaxStorageSizeMegabytes = maxStorageSizeMegabytes;
        RetentionDays = retentionDays;
    }

    /// <summary>
    /// Required on a bool or int can never fail, since value types are never null; false and 0 pass
    /// as well.
    /// </summary>
    [Required]
    public bool Enabled { get; set; }
    
    [Required]
    public int MaxStorageSizeMegabytes { get; set; }
    
    [Required]
    public int RetentionDays { get; set; }
}
