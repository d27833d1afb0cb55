using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

public static class ExecutionIdExtensionMethods
{
    public static ProcessExecutionId ToProcessExecutionId(this string value) => new(value);

    public static ModellingExecutionId ToModellingExecutionId(this string value) => new(value);

    public static ExecutionOwnerId ToExecutionOwnerId(this string value) => new(value);

    public static ExecutionSnapshotId ToExecutionSnapshotId(this string value) => new(value);

    public static CalamariExecutionId ToCalamariExecutionId(this string value) => new(value);

    // Callers convert an execution id to the runbook run id in two steps (ModellingExecutionId.ToRunbookRunId()
    // then this); the id already has the raiser's type, so the second step keeps it.
    public static RunbookRunId ToRunbookRunId(this RunbookRunId value) => value;
}
