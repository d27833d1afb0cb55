using CalvaDor.MessageContracts.Features.Forms;

namespace Octopus.Core.Model.Forms;

/// <summary>
/// Builds, fills in, reads and checks the forms that interruptions carry. Element names and value keys
/// are matched without regard to case.
/// </summary>
public static class FormExtensionMethods
{
    /// <summary>
    /// Adds a control under the name, replacing any element of that name; a default value, when given,
    /// becomes the element's value.
    /// </summary>
    public static void AddElement(this Form form, string name, Control control, string? defaultValue = null, bool isValueRequired = false, bool isImportant = false, bool shouldBeIgnoredOnCapture = false)
    {
        form.Elements.RemoveAll(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));
        form.Elements.Add(new FormElement(name, control, isValueRequired, isImportant, shouldBeIgnoredOnCapture));
        if (defaultValue != null)
            form.Values[name] = defaultValue;
    }

    public static bool ContainsElement(this Form form, string name)
    {
        return form.Elements.Any(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The element's value as its control reads it, e.g. a bool for a checkbox; null when the form has
    /// no such element or no value for it.
    /// </summary>
    public static object? GetCoercedValue(this Form form, string name)
    {
        var element = form.Elements.FirstOrDefault(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));
        if (element == null)
            return null;
        if (!form.Values.TryGetValue(name, out var value) || value == null)
            return null;
        return element.Control.CoerceValue(value);
    }

    public static T? GetCoercedValue<T>(this Form form, string name)
    {
        var value = form.GetCoercedValue(name);
        return value == null ? default : (T)value;
    }

    public static void SetValue(this Form form, string name, string? value)
    {
        form.Values[name] = value!;
    }

    /// <summary>
    /// Sets each submitted value; values for names the caller did not send are kept.
    /// </summary>
    public static void UpdateValues(this Form form, IDictionary<string, string> values)
    {
        foreach (var pair in values)
            form.Values[pair.Key] = pair.Value;
    }

    /// <summary>
    /// One message for each required element left blank and each value its control cannot read; none
    /// when the form can be submitted.
    /// </summary>
    public static IEnumerable<string> Validate(this Form form)
    {
        var errors = new List<string>();
        foreach (var element in form.Elements)
        {
            if (element.Control.GetNativeValueType() == null)
                continue;

            form.Values.TryGetValue(element.Name, out var value);
            if (string.IsNullOrWhiteSpace(value))
            {
                if (element.IsValueRequired)
                    errors.Add($"A value is required for '{element.Name}'.");
                continue;
            }

            try
            {
                element.Control.CoerceValue(value);
            }
            catch (FormatException)
            {
                errors.Add($"The value '{value}' is not valid for '{element.Name}'.");
            }
        }

        return errors;
    }
}
