namespace CalvaDor.MessageContracts.Features.Forms;

/// <summary>
/// The kind of a form control, written as the control's "Type" so that a stored or posted form reads
/// back as the same control classes.
/// </summary>
public enum FormElementControlType
{
    CheckBox,
    TextArea,
    Paragraph,
    SubmitButtonGroup,
    VariableValue
}
