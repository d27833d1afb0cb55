using Octopus.TinyTypes;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

/// <summary>
/// The id of the snapshot an execution runs: the release of a deployment or the runbook snapshot of a runbook run.
/// </summary>
public class ExecutionSnapshotId : CaseSensitiveStringTinyType
{
    public ExecutionSnapshotId(string value) : base(value)
    {
    }
}
