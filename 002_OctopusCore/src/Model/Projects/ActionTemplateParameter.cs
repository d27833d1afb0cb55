/*
 * Describes one input variable of an action template and gives it value semantics. Equality
 * compares Id, Name, Label, HelpText, DefaultValue and DisplaySettings in turn, and GetHashCode
 * draws on the same six members. Duplicate and DeepClone both build independent copies, with a
 * cloned default value and a new case-insensitive DisplaySettings dictionary. VariableName chooses
 * which text names the variable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Octopus.Core.Resources;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using Octopus.Variables;

namespace Octopus.Core.Model.Projects
{
    /// <summary>Represents a variable required by an <see cref="ActionTemplate"/>.</summary>
    [GenerateIEquatable]
    public partial class ActionTemplateParameter : ITemplateParameter, INamed, IDeepCloneable<ActionTemplateParameter>, IEquatable<ActionTemplateParameter>
    {
            public string Id { get; init; } = string.Empty;
#nullable disable
            public string Label { get; init; } = string.Empty;
#nullable restore
            public string HelpText { get; init; } = string.Empty;

            public ActionTemplateParameter()
            {
                // DisplaySettings keys ignore case, so "Octopus.ControlType" and
                // "octopus.controltype" refer to the same entry.
                DisplaySettings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Newtonsoft builds parameters through this constructor, so the case-insensitive
            /// DisplaySettings from the parameterless constructor is in place before the JSON
            /// values are applied.
            /// </summary>
            [JsonConstructor]
            public ActionTemplateParameter(string name)
                : this()
            {
                Name = name;
            }

            public string Name { get; init; }

#nullable enable
            public PropertyValue? DefaultValue { get; init; }

            /// <summary>
            /// Specifies how the variable should be rendered to the user by the downstream product
            /// </summary>
            public IDictionary<string, string> DisplaySettings { get; init; }
#nullable restore

            [JsonIgnore]
            public bool HasDefault => DefaultValue?.HasValue ?? false;

            [JsonIgnore]
            public string VariableName
            {
                // Falls back to Label when Name is null or empty. Example: Name "" with Label
                // "Server" gives "Server".
                get { return !string.IsNullOrEmpty(Name) ? Name : Label; }
            }

            /// <summary>
            /// Same as DeepClone except that Id can be replaced; passing null keeps the current Id.
            /// </summary>
            public ActionTemplateParameter Duplicate(string? id = null) =>
                new(Name)
                {
                    Id = id ?? Id,
                    Label = Label,
                    HelpText = HelpText,
                    DefaultValue = DefaultValue?.DeepClone(),
                    DisplaySettings = new Dictionary<string, string>(DisplaySettings, StringComparer.OrdinalIgnoreCase),
                };

            /// <summary>
            /// Creates a new DisplaySettings dictionary and clones DefaultValue, so changes to the
            /// copy never reach this instance.
            /// </summary>
            public ActionTemplateParameter DeepClone()
            {
                return new ActionTemplateParameter
                {
                    Id = Id,
                    Name = Name,
                    Label = Label,
                    HelpText = HelpText,
                    DefaultValue = DefaultValue?.DeepClone(),
                    DisplaySettings = DisplaySettings.ToDictionary(kvp => kvp.Key, kvp => kvp.Value, StringComparer.OrdinalIgnoreCase)
                };
            }

            /// <inheritdoc cref="object.Equals(object?)"/>
            public virtual bool Equals(ActionTemplateParameter? other)
            {
                // Null and same-reference cases return early, then the members are compared one by
                // one and the first mismatch returns false.
                if (other == null)
                {
                    return false;
                }

                if (ReferenceEquals(this, other))
                {
                    return true;
                }

                if (Id != other.Id)
                {
                    return false;
                }

                if (Name != other.Name)
                {
                    return false;
                }

                if (Label != other.Label)
                {
                    return false;
                }

                if (HelpText != other.HelpText)
                {
                    return false;
                }

                // object.Equals handles a null DefaultValue on either side before calling the
                // value's own Equals.
                if (!Equals(DefaultValue, other.DefaultValue))
                {
                    return false;
                }

                // Display settings are compared by EquatableHelpers.DictionariesEqual rather than
                // by dictionary reference.
                if (!EquatableHelpers.DictionariesEqual(DisplaySettings, other.DisplaySettings))
                {
                    return false;
                }

                return true;
            }

            /// <inheritdoc cref="object.Equals(object?)"/>
            public override bool Equals(object? obj)
            {
                return Equals(obj as ActionTemplateParameter);
            }

            /// <summary>
            /// Returns the hash code of Id, Name, Label, HelpText, DefaultValue and DisplaySettings
            /// </summary>
            public override int GetHashCode()
            {
                // Null members are skipped instead of hashed. DisplaySettings entries are fed in
                // enumeration order, key first and then the value when it is not null.
                HashCode hashCode = default;

                {
                    string? x = Id;
                    if (x != null)
                    {
                        hashCode.Add(x);
                    }
                }

                {
                    string? x = Name;
                    if (x != null)
                    {
                        hashCode.Add(x);
                    }
                }

                {
                    string? x = Label;
                    if (x != null)
                    {
                        hashCode.Add(x);
                    }
                }

                {
                    string? x = HelpText;
                    if (x != null)
                    {
                        hashCode.Add(x);
                    }
                }

                {
                    PropertyValue? x = DefaultValue;
                    if (x != null)
                    {
                        hashCode.Add(x);
                    }
                }

                {
                    IDictionary<string, string>? x = DisplaySettings;
                    if (x != null)
                    {
                        foreach (KeyValuePair<string, string> kvp in x)
                        {
                            hashCode.Add(kvp.Key);
                            if (kvp.Value != null)
                            {
                                hashCode.Add(kvp.Value);
                            }
                        }
                    }
                }

                return hashCode.ToHashCode();
            }
    }

#nullable disable
}
