namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

/// <summary>
/// How waiting for an Argo CD application to become healthy ended.
/// </summary>
public enum ExecutionVerifyArgoCDApplicationHealthyOutcome
{
    None,
    Synced,
    Superseded,
    Timeout,
    TimedOut,
    Submitted,
    Approved
}
