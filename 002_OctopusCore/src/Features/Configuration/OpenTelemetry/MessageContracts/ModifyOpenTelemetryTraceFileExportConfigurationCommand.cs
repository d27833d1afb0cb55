/*
 * Defines the command that stores new trace file export settings and the reply that echoes the
 * three settings back.
 */
using CalvaDor.MessageContracts;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.Configuration.OpenTelemetry.MessageContracts;

[MessageContract]
public class ModifyOpenTelemetryTraceFileExportConfigurationCommand : ICommand<ModifyOpenTelemetryTraceFileExportConfigurationCommand, ModifyOpenTelemetryTraceFileExportConfigurationResponse>,
                                                                       ISystemScoped
{
    /// <summary>
    /// Takes all three values at once, so there is no partial update here, unlike the features
    /// configuration command.
    /// </summary>
    public ModifyOpenTelemetryTraceFileExportConfigurationCommand(bool enabled, int maxStorageSizeMegabytes, int retentionDays)
    {
        Enabled = enabled;
        MaxStorageSizeMegabytes = maxStorageSizeMegabytes;
        RetentionDays = retentionDays;
    }

    [Required]
    public bool Enabled { get; set; }

    /// <summary>
    /// Required only demands a value, and there is no range attribute, so zero or negative
    /// megabytes pass this contract.
    /// </summary>
    [Required]
    public int MaxStorageSizeMegabytes { get; set; }

    /// <summary>
    /// As with the cap, any int, including 0 or a negative number, passes.
    /// </summary>
    [Required]
    public int RetentionDays { get; set; }
}

[MessageContract]
public class ModifyOpenTelemetryTraceFileExportConfigurationResponse
{
    public ModifyOpenTelemetryTraceFileExportConfigurationResponse(bool enabled, int maxStorageSizeMegabytes, int retentionDays)
    {
        Enabled = enabled;
        MaxStorageSizeMegabytes = maxStorageSizeMegabytes;
        RetentionDays = retentionDays;
    }

    [Required]
    public bool Enabled { get; set; }

    [Required]
    public int MaxStorageSizeMegabytes { get; set; }

    [Required]
    public int RetentionDays { get; set; }
}
