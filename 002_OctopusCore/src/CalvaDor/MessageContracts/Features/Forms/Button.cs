namespace CalvaDor.MessageContracts.Features.Forms;

/// <summary>
/// One button of a submit button group. Value defaults to the text, so Button("Retry", ...) submits
/// "Retry".
/// </summary>
public class Button
{
    public Button(string text, ButtonType type, string? value = null, bool isCancelButton = false)
    {
        ArgumentNullException.ThrowIfNull(text);

        Text = text;
        Type = type;
        Value = value ?? text;
        IsCancelButton = isCancelButton;
    }

    public string Text { get; }

    public ButtonType Type { get; }

    public string Value { get; }

    public bool IsCancelButton { get; }
}
