namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

public static class ExecutionIdExtensionMethods
{
    public static ProcessExecutionId ToProcessExecutionId(this string value) => new(value);

    public static ModellingExecutionId ToModellingExecutionId(this string value) => new(value);

    public static ExecutionOwnerId ToExecutionOwnerId(this string value) => new(value);

    public static ExecutionSnapshotId ToExecutionSnapshotId(this string value) => new(value);

    public static CalamariExecutionId ToCalamariExecutionId(this string value) => new(value);
}
