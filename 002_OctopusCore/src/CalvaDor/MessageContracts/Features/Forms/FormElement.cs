namespace CalvaDor.MessageContracts.Features.Forms;

/// <summary>
/// One named control of a form. An important element is shown prominently; one ignored on capture is
/// left out when the form's values are recorded.
/// </summary>
public class FormElement
{
    public FormElement(string name, Control control, bool isValueRequired = false, bool isImportant = false, bool shouldBeIgnoredOnCapture = false)
    {
        Name = name;
        Control = control;
        IsValueRequired = isValueRequired;
        IsImportant = isImportant;
        ShouldBeIgnoredOnCapture = shouldBeIgnoredOnCapture;
    }

    public string Name { get; }

    public Control Control { get; }

    public bool IsValueRequired { get; }

    public bool IsImportant { get; }

    public bool ShouldBeIgnoredOnCapture { get; }
}
