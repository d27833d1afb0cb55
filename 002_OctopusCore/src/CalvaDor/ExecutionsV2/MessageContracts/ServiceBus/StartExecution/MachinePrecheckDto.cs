namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution;

/// <summary>
/// What a machine's pre-check learned about it; a null marks a value the pre-check did not learn.
/// </summary>
public record MachinePrecheckDto(
    int? OperatingSystemMajorVersion,
    int? OperatingSystemMinorVersion,
    string? OperatingSystemName,
    string? Architecture,
    bool? SupportsSetSid,
    string? BootstrapperName);
