namespace CalvaDor.MessageContracts;

/// <summary>
/// A secret as the API carries it. Going out, it tells only whether a value is set (and a hint of
/// it), never the value itself. Coming in, it carries a new value and what to do with the stored
/// one.
/// </summary>
public class SensitiveValue
{
    /// <summary>
    /// What an incoming value asks to be done with the stored secret.
    /// </summary>
    public enum InboundAction
    {
        NoChange,
        DoNotModify,
        UpdateValue,
        UpdateNewValue,
        Replace,
        IsNewOrOverwrite,
        ClearExistingValue,
        RemoveSensitiveValue
    }

    public bool HasValue { get; set; }

    public string? NewValue { get; set; }

    public string? Hint { get; set; }

    public InboundAction Action { get; set; }

    /// <summary>
    /// The outgoing form of a stored secret: whether there is one, without its value.
    /// </summary>
    public static SensitiveValue ForOutbound(string? value)
    {
        return new SensitiveValue { HasValue = !string.IsNullOrEmpty(value) };
    }
}
