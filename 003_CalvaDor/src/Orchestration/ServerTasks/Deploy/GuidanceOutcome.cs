namespace CalvaDor.Orchestration.ServerTasks.Deploy;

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
}
