namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

/// <summary>
/// What a process execution runs: a deployment of a release or a run of a runbook.
/// </summary>
public enum ExecutionType
{
    Deployment,
    RunbookRun,
    Runbook
}
