namespace CalvaDor.MessageContracts.Features.Forms;

/// <summary>
/// The input for a prompted variable. Name falls back to the label, so a label-only input is keyed by
/// its label; DisplaySettings say which control the variable is shown with.
/// </summary>
public class VariableValue : Control
{
    public VariableValue(string name, string label, string? description, bool required, IDictionary<string, string>? displaySettings)
    {
        Name = name ?? label;
        Label = label;
        Description = description;
        Required = required;
        DisplaySettings = displaySettings;
    }

    public override FormElementControlType Type => FormElementControlType.VariableValue;

    public string Name { get; }

    public string Label { get; }

    public string? Description { get; }

    public bool Required { get; }

    public IDictionary<string, string>? DisplaySettings { get; }

    public override object? CoerceValue(string value)
    {
        // Surrounding whitespace is dropped: " abc " becomes "abc".
        return value.Trim();
    }

    public override Type? GetNativeValueType()
    {
        return typeof(string);
    }
}
