namespace CalvaDor.MessageContracts.Features.Forms;

/// <summary>
/// A multi-line text input; its value is the text as entered.
/// </summary>
public class TextArea : Control
{
    public TextArea(string label)
    {
        Label = label;
    }

    public override FormElementControlType Type => FormElementControlType.TextArea;

    public string Label { get; }

    public override object? CoerceValue(string value)
    {
        return value;
    }

    public override Type? GetNativeValueType()
    {
        return typeof(string);
    }
}
