using Newtonsoft.Json;

namespace CalvaDor.MessageContracts.Features.Forms;

/// <summary>
/// A set of controls and the values entered for them, keyed by element name without regard to case.
/// </summary>
public class Form
{
    /// <summary>
    /// Used by Json.NET and for an empty form.
    /// </summary>
    [JsonConstructor]
    public Form()
    {
        Elements = new List<FormElement>();
        Values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Values are copied with case-insensitive keys, so "Name" and "name" are one entry, and later
    /// edits to the caller's dictionary do not reach the form.
    /// </summary>
    public Form(IEnumerable<FormElement>? elements, IDictionary<string, string>? values)
    {
        Elements = elements != null ? elements.ToList() : new List<FormElement>();
        Values = values != null
            ? new Dictionary<string, string>(values, StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Replace makes Json.NET assign new collections instead of adding to the ones the constructor
    /// created.
    /// </summary>
    [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
    public Dictionary<string, string> Values { get; private set; }

    [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
    public List<FormElement> Elements { get; private set; }

    /// <summary>
    /// A copy whose element list and values can change without touching this form; the controls,
    /// which do not change, are shared.
    /// </summary>
    public Form DeepClone()
    {
        return new Form(Elements.Select(e => new FormElement(e.Name, e.Control, e.IsValueRequired, e.IsImportant, e.ShouldBeIgnoredOnCapture)), Values);
    }
}
