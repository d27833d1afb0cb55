namespace CalvaDor.MessageContracts;

/// <summary>
/// How a retention period keeps things: the space's default, for ever, or a count of days or items.
/// </summary>
public enum RetentionPeriodStrategy
{
    Default,
    Forever,
    Count
}
