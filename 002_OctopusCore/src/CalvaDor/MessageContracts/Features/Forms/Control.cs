namespace CalvaDor.MessageContracts.Features.Forms;

/// <summary>
/// A control on a form. The base takes no value: controls without input, such as Paragraph, keep these
/// defaults, and a null native type means the control has no value.
/// </summary>
public abstract class Control
{
    public abstract FormElementControlType Type { get; }

    /// <summary>
    /// Turns a submitted string into the control's value.
    /// </summary>
    public virtual object? CoerceValue(string value)
    {
        throw new InvalidOperationException("The control does not support values");
    }

    public virtual Type? GetNativeValueType()
    {
        return null;
    }
}
