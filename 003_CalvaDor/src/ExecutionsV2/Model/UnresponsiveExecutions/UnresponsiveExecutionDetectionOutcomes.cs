namespace CalvaDor.ExecutionsV2.Model.UnresponsiveExecutions;

/// <summary>
/// Names the possible outcomes of unresponsive execution detection; each value is the same text as
/// its field name, for example Paused is "Paused".
/// </summary>
public static class UnresponsiveExecutionDetectionOutcomes
{
    public static readonly string Responsive = nameof(Responsive);
    public static readonly string ServerNotRunningLongEnough = nameof(ServerNotRunningLongEnough);
    public static readonly string NotFound = nameof(NotFound);
    public static readonly string Completed = nameof(Completed);
    public static readonly string Paused = nameof(Paused);
    public static readonly string Failed = nameof(Failed);
    public static readonly string TimedOut = nameof(TimedOut);
}
