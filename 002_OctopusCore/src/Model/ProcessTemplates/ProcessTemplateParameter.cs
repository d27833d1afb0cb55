/*
 * Mutable template parameter with a name, label, help text, optional flag, display settings and a
 * list of values. Equals and GetHashCode compare every one of these fields, so two separately
 * built parameters with the same content count as equal. Duplicate and DeepClone both put the
 * collections into new containers and keep the same value items.
 */
using Newtonsoft.Json;
using Octopus.Core.Features.ProcessTemplates.MessageContracts;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using Octopus.Ocl.Converters;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Model.ProcessTemplates;

[GenerateIEquatable]
public partial class ProcessTemplateParameter : ITemplateParameter, IDeepCloneable<ProcessTemplateParameter>, IEquatable<ProcessTemplateParameter>
{
    public string Name { get; set; } = string.Empty;

    public string Label { get; set; } = string.Empty;
    public string HelpText { get; set; } = string.Empty;

    public ProcessTemplateParameter()
    {
        // Display setting keys ignore case, so "Width" and "width" address the same entry.
        DisplaySettings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Values = new List<TemplateParameterValue>();
    }
    
    [JsonConstructor]
    public ProcessTemplateParameter(string name) : this() => Name = name;

    public bool IsOptional { get; set; }

    public IDictionary<string, string> DisplaySettings { get; set; }

    [OclName("value")] // This attribute is required by Ocl to parse this parameter as a list
    public List<TemplateParameterValue> Values { get; set; }

    /// <summary>
    /// True as soon as one value exists, even when that value's own content is empty.
    /// </summary>
    [JsonIgnore] public bool HasValue => Values.Count > 0;

    // If the name is not set, fall back to the label
    [JsonIgnore] public string VariableName => string.IsNullOrEmpty(Name) ? Label : Name;    

    public ProcessTemplateParameter Duplicate()
    {
        // A case-insensitive copy of a DisplaySettings dictionary replaced with one holding keys
        // that differ only in case would throw ArgumentException on the duplicate key.
        return new ProcessTemplateParameter(Name)
        {
            Label = Label,
            HelpText = HelpText,
            IsOptional = IsOptional,
            DisplaySettings = new Dictionary<string, string>(DisplaySettings, StringComparer.OrdinalIgnoreCase),
            Values = [..Values]
        };
    }

    /// <summary>
    /// Like Duplicate, the clone's DisplaySettings keys stay case-insensitive; values are still
    /// shared.
    /// </summary>
    public ProcessTemplateParameter DeepClone()
    {
        return new ProcessTemplateParameter
        {
            Name = Name,
            Label = Label,
            HelpText = HelpText,
            IsOptional = IsOptional,
            DisplaySettings = DisplaySettings.ToDictionary(kvp => kvp.Key, kvp => kvp.Value, StringComparer.OrdinalIgnoreCase),
            Values = [..Values]
        };
    }

    /// <summary>
    /// Strings are compared with ==, which is ordinal and case-sensitive. Checks run from the
    /// cheapest to the collections, and the first mismatch returns false.
    /// </summary>
    public virtual bool Equals(ProcessTemplateParameter? other)
    {
        if (other == null)
            return false;

        if (ReferenceEquals(this, other))
            return true;

        if (Name != other.Name) return false;
        if (Label != other.Label) return false;
        if (HelpText != other.HelpText) return false;
        
        if (IsOptional != other.IsOptional) return false;

        if (!EquatableHelpers.DictionariesEqual(DisplaySettings, other.DisplaySettings)) return false;

        if (!EquatableHelpers.EnumerablesEqual(Values, other.Values)) return false;

        return true;
    }

    public override bool Equals(object? obj)
        => Equals(obj as ProcessTemplateParameter);

    /// <summary>
    /// Hashes the same fields Equals compares and skips null members. HashCode is seeded per
    /// process, so the results must not be persisted.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        if (Name != null) hash.Add(Name);
        if (Label != null) hash.Add(Label);
        if (HelpText != null) hash.Add(HelpText);

        hash.Add(IsOptional);

        if (DisplaySettings is not null)
        {
            foreach (var kvp in DisplaySettings)
            {
                hash.Add(kvp.Key);
                if (kvp.Value != null) hash.Add(kvp.Value);
            }
        }

        if (Values is not null)
        {
            foreach (var value in Values)
            {
                if (value is not null)
                    hash.Add(value);
            }
        }

        return hash.ToHashCode();
    }
}
