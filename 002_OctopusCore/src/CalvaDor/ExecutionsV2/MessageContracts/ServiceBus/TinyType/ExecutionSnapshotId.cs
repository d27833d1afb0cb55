using Octopus.TinyTypes;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookSnapshots;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

/// <summary>
/// The id of the snapshot an execution runs: the release of a deployment or the runbook snapshot of a runbook run.
/// </summary>
public class ExecutionSnapshotId : CaseSensitiveStringTinyType
{
    public ExecutionSnapshotId(string value) : base(value)
    {
    }

    // A deployment's execution runs its release.
    public ReleaseId ToDeploymentSnapshotId() => new(Value);

    // A runbook run's execution runs its runbook snapshot.
    public RunbookSnapshotId ToRunbookRunSnapshotId() => new(Value);
}
