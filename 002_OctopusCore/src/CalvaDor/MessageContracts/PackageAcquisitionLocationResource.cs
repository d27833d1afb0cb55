namespace CalvaDor.MessageContracts;

/// <summary>
/// Where a feed's packages are acquired: on the server, on the execution target, or not at all.
/// </summary>
public enum PackageAcquisitionLocationResource
{
    Server,
    ExecutionTarget,
    NotAcquired
}
