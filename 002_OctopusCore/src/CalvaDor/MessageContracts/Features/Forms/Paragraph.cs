namespace CalvaDor.MessageContracts.Features.Forms;

/// <summary>
/// Display-only text with no value; CoerceValue throws via Control. Rich text is shown as markup
/// rather than as plain text.
/// </summary>
public class Paragraph : Control
{
    public Paragraph(string text, bool isRichText = false)
    {
        Text = text;
        IsRichText = isRichText;
    }

    public override FormElementControlType Type => FormElementControlType.Paragraph;

    public string Text { get; }

    public bool IsRichText { get; }
}
