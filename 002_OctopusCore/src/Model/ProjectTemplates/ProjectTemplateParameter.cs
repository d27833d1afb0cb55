/*
 * Describes one parameter of a project template: its name, label, help text, display settings with
 * case-insensitive keys, and a list of values. Both constructors set up the two collections.
 * Duplicate and DeepClone each return a copy with its own dictionary and list. Equals and
 * GetHashCode compare and hash the same five members, so a clone compares equal to its source.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Octopus.Core.Model.ProcessTemplates;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using Octopus.Ocl.Converters;

namespace Octopus.Core.Model.ProjectTemplates
{
    [GenerateIEquatable]
    public partial class ProjectTemplateParameter : ITemplateParameter, INamed, IDeepCloneable<ProjectTemplateParameter>, IEquatable<ProjectTemplateParameter>
    {
        /// <summary>
        /// String members default to empty, not null.
        /// </summary>
        public string Name { get; set; } = string.Empty;
        public string Label { get; set; } = string.Empty;
        public string HelpText { get; set; } = string.Empty;

        public ProjectTemplateParameter()
        {
            // Setting keys match case-insensitively, so "Width" and "width" refer to the same
            // entry.
            DisplaySettings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Values = new List<TemplateParameterValue>();
        }

        /// <summary>
        /// Newtonsoft.Json uses this constructor when deserializing; chaining to this() initializes
        /// the collections before any JSON members are set.
        /// </summary>
        [JsonConstructor]
        public ProjectTemplateParameter(string name)
            : this()
        {
            Name = name;
        }

        public IDictionary<string, string> DisplaySettings { get; set; }

        [OclName("value")]
        public List<TemplateParameterValue> Values { get; set; }

        [JsonIgnore]
        public bool HasValue => Values.Count > 0;

        /// <summary>
        /// Label is used when Name is null or empty; for example, Name "" with Label "Region" gives
        /// "Region".
        /// </summary>
        [JsonIgnore]
        public string VariableName => !string.IsNullOrEmpty(Name) ? Name : Label;

        /// <summary>
        /// The copy gets its own dictionary, still case-insensitive, and its own Values list, so
        /// adding or removing entries on one does not affect the other.
        /// </summary>
        public ProjectTemplateParameter Duplicate()
        {
            return new ProjectTemplateParameter(Name)
            {
                Label = Label,
                HelpText = HelpText,
                DisplaySettings = new Dictionary<string, string>(DisplaySettings, StringComparer.OrdinalIgnoreCase),
                Values = new List<TemplateParameterValue>(Values)
            };
        }

        /// <summary>
        /// Gives the same result as Duplicate, but builds it through the parameterless constructor
        /// and ToDictionary.
        /// </summary>
        public ProjectTemplateParameter DeepClone()
        {
            return new ProjectTemplateParameter
            {
                Name = Name,
                Label = Label,
                HelpText = HelpText,
                DisplaySettings = DisplaySettings.ToDictionary(kvp => kvp.Key, kvp => kvp.Value, StringComparer.OrdinalIgnoreCase),
                Values = new List<TemplateParameterValue>(this.Values)
            };
        }

        public virtual bool Equals(ProjectTemplateParameter? other)
        {
            if (other is null)
                return false;
            if (ReferenceEquals(this, other))
                return true;

            // Strings compare ordinally with ==; dictionaries and value lists are compared by
            // EquatableHelpers.
            return Name == other.Name
                && Label == other.Label
                && HelpText == other.HelpText
                && EquatableHelpers.DictionariesEqual(DisplaySettings, other.DisplaySettings)
                && EquatableHelpers.EnumerablesEqual(Values, other.Values);
        }

        public override bool Equals(object? obj)
        {
            return Equals(obj as ProjectTemplateParameter);
        }

        public override int GetHashCode()
        {
            // Hashes the members Equals compares, in the same order, skipping nulls; settings are
            // added in the dictionary's enumeration order.
            var hash = new HashCode();
            if (Name != null)
                hash.Add(Name);
            if (Label != null)
                hash.Add(Label);
            if (HelpText != null)
                hash.Add(HelpText);

            if (DisplaySettings != null)
            {
                foreach (var setting in DisplaySettings)
                {
                    hash.Add(setting.Key);
                    if (setting.Value != null)
                        hash.Add(setting.Value);
                }
            }

            if (Values != null)
            {
                foreach (var value in Values)
                {
                    if (value != null)
                        hash.Add(value);
                }
            }

            return hash.ToHashCode();
        }
    }
}
