namespace CalvaDor.MessageContracts.Features.Forms;

/// <summary>
/// A row of buttons that submits the form; the value is the chosen button's value.
/// </summary>
public class SubmitButtonGroup : Control
{
    /// <summary>
    /// The list is kept as given, not copied, so later changes to it show here.
    /// </summary>
    public SubmitButtonGroup(List<Button> buttons)
    {
        ArgumentNullException.ThrowIfNull(buttons);
        Buttons = buttons;
    }

    public override FormElementControlType Type => FormElementControlType.SubmitButtonGroup;

    public List<Button> Buttons { get; }

    public override object? CoerceValue(string value)
    {
        // The chosen button's value is stored trimmed.
        return value.Trim();
    }

    public override Type? GetNativeValueType()
    {
        return typeof(string);
    }
}
