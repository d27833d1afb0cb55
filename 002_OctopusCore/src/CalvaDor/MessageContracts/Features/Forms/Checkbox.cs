namespace CalvaDor.MessageContracts.Features.Forms;

/// <summary>
/// A labelled tick box whose value is "True" or "False"; a blank value reads as not ticked.
/// </summary>
public class Checkbox : Control
{
    public Checkbox(string text)
    {
        Text = text;
    }

    public override FormElementControlType Type => FormElementControlType.CheckBox;

    public string Text { get; }

    public override object? CoerceValue(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return false;

        // A value other than true or false (in any case) throws a FormatException.
        return bool.Parse(value.Trim());
    }

    public override Type? GetNativeValueType()
    {
        return typeof(bool);
    }
}
