/*
 * A control that shows fixed text, with a flag for resolving links; it keeps Control's defaults,
 * so it takes no value.
 */
namespace CalvaDor.MessageContracts.Features.Forms
{
    public class Paragraph : Control
    {
        public Paragraph(string text, bool resolveLinks = false)
        {
            Text = text;
            ResolveLinks = resolveLinks;
        }

        public override FormElementControlType Type => FormElementControlType.Paragraph;

        public string Text { get; private set; }
        public bool ResolveLinks { get; private set; }
    }
}
