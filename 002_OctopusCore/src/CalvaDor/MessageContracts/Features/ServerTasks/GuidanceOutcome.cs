namespace CalvaDor.MessageContracts.Features.ServerTasks;

/// <summary>
/// The numeric values are fixed explicitly, so stored or serialized outcomes stay valid if members
/// are reordered.
/// </summary>
public enum GuidanceOutcome
{
    Fail = 0,
    Retry = 1,
    Ignore = 2,
    Exclude = 3,
    // The outcomes of a manual intervention form, and those the guidance mappers name.
    Abort = 4,
    Proceed = 5,
    Resolved = 6,
    Rollback = 7,
    Restart = 8,
    Excluded = 9,
    Rerun = 10,
}
