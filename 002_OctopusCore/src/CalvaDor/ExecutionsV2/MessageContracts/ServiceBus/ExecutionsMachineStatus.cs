namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

/// <summary>
/// The health of a machine as the execution sees it.
/// </summary>
public enum ExecutionsMachineStatus
{
    Online,
    HasWarnings,
    Offline,
    Unavailable,
    NeedsUpgrade,
    MissingOrUnknown
}
