namespace CalvaDor.Extensibility.Execution.Timeouts;

/// <summary>
/// How a queued task stands against the window in which it should be picked up, as kept in the
/// task's server health stats. Stored and compared by its number.
/// </summary>
public enum PickupWindowHealthState
{
    IsNeverCloseToExecution
}
