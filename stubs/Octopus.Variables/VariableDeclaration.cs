// Stand-in for the Octopus.Variables library (outside code that no registry here serves): written from this program's calls.
#nullable disable annotations
using Newtonsoft.Json;

namespace Octopus.Variables
{
    /// <summary>
    /// Read-only from outside; changes go through VariableDeclarationBuilder, which creates a new
    /// instance.
    /// </summary>
    public class VariableDeclaration
    {
        public VariableDeclaration()
        {
            Id = Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Json deserialization uses this constructor; it keeps the given Id over the one generated
        /// by this(). Template code passes a slug unique within the set, which serves as the Id, and
        /// the parameter's help text as the description.
        /// </summary>
        [JsonConstructor]
        public VariableDeclaration([JsonProperty("Id")] string slug, string name, string value, VariableType type, ScopeSpecification? scope = null, VariablePromptOptions? prompt = null, [JsonProperty("Description")] string? helpText = null) : this()
        {
            Id = slug;
            Scope = scope ?? new ScopeSpecification();
            Name = name;
            Value = value;
            Type = type;
            Prompt = prompt;
            Description = helpText;
        }

        /// <summary>
        /// A scope under construction is built here. It takes no description, so a call that passes
        /// a description (or null for one) reaches the <see cref="ScopeSpecification"/> overload.
        /// </summary>
        public VariableDeclaration(string name, string value, bool isSensitive, ScopeSpecificationBuilder scopeSpecification) :
            this(name, value, isSensitive, scopeSpecification?.Build(), null)
        {
        }

        public VariableDeclaration(string name, string value, bool isSensitive, ScopeSpecification? scope = null, string? description = null) : this()
        {
            Scope = scope ?? new ScopeSpecification();
            Name = name;
            Value = value;
            // The sensitive flag maps only to the Sensitive or String type.
            Type = isSensitive ? VariableType.Sensitive : VariableType.String;
            Description = description;
        }

        public VariableDeclaration(string name, string value, VariableType type, ScopeSpecification? scope = null, string? description = null) : this()
        {
            Scope = scope ?? new ScopeSpecification();
            Name = name;
            Value = value;
            Type = type;
            Description = description;
        }

        public VariableDeclaration(string name, PropertyValue value, bool isSensitive) : this(name, value?.Value, isSensitive)
        {
        }

        public VariableDeclaration(string name, PropertyValue value, ScopeSpecification? scope = null, string? description = null) : this(name, value?.Value, value?.IsSensitive ?? false, scope, description)
        {
        }

        public ScopeSpecification Scope { get; private set; } = new ScopeSpecification();
        public string Id { get; private set; }
        public string Name { get; private set; }
        public string Description { get; private set; }
        public string Value { get; private set; }
        /// <summary>
        /// Sensitive is derived from Type, so it cannot disagree with it.
        /// </summary>
        public bool IsSensitive => Type == VariableType.Sensitive;
        public VariableType Type { get; private set; }

        // Newtonsoft's ShouldSerialize convention: a missing description and the plain String type are left out.
        public bool ShouldSerializeDescription() => !string.IsNullOrEmpty(Description);
        public bool ShouldSerializeType() => Type != null && !Type.Equals(VariableType.String);
        public VariablePromptOptions Prompt { get; private set; }
        public bool IsPrompted => Prompt != null;

        public override string ToString()
        {
            // The value is masked only when it is sensitive and not null.
            if (Value != null && IsSensitive)
            {
                return $"{Name} = ******** in {Scope}";
            }

            return $"{Name} = {Value} in {Scope}";
        }

        /// <summary>
        /// True when the other declaration is this variable unchanged: same id, name, value, type,
        /// description, scope and prompt (label, description, required flag and display settings).
        /// </summary>
        public bool IsEquivalent(VariableDeclaration? other)
        {
            if (other is null) return false;
            if (ReferenceEquals(this, other)) return true;
            return string.Equals(Id, other.Id, StringComparison.Ordinal)
                   && string.Equals(Name, other.Name, StringComparison.Ordinal)
                   && string.Equals(Value, other.Value, StringComparison.Ordinal)
                   && Equals(Type, other.Type)
                   && string.Equals(Description ?? string.Empty, other.Description ?? string.Empty, StringComparison.Ordinal)
                   && Equals(Scope ?? new ScopeSpecification(), other.Scope ?? new ScopeSpecification())
                   && PromptsAreEquivalent(Prompt, other.Prompt);
        }

        static bool PromptsAreEquivalent(VariablePromptOptions? left, VariablePromptOptions? right)
        {
            if (left is null || right is null) return left is null && right is null;
            return string.Equals(left.Label, right.Label, StringComparison.Ordinal)
                   && string.Equals(left.Description, right.Description, StringComparison.Ordinal)
                   && left.Required == right.Required
                   && DisplaySettingsAreEquivalent(left.DisplaySettings, right.DisplaySettings);
        }

        static bool DisplaySettingsAreEquivalent(IDictionary<string, string>? left, IDictionary<string, string>? right)
        {
            left ??= new Dictionary<string, string>();
            right ??= new Dictionary<string, string>();
            if (left.Count != right.Count) return false;
            foreach (var pair in left)
            {
                if (!right.TryGetValue(pair.Key, out var value) || !string.Equals(pair.Value, value, StringComparison.Ordinal))
                    return false;
            }

            return true;
        }

        public VariableDeclarationBuilder Builder()
        {
            return new VariableDeclarationBuilder(this);
        }

        /// <summary>
        /// Gives the copy a new Id before the modifications run, so they can still set the Id.
        /// </summary>
        public VariableDeclaration Duplicate(Action<VariableDeclarationBuilder> modifications)
        {
            var builder = new VariableDeclarationBuilder(this);
            builder.NewId();
            modifications(builder);
            return builder.Build();
        }

        /// <summary>
        /// Keeps the source Id, so the result can replace the original with Replace.
        /// </summary>
        public VariableDeclaration DuplicateWithId(Action<VariableDeclarationBuilder> modifications)
        {
            var builder = new VariableDeclarationBuilder(this);
            modifications(builder);
            return builder.Build();
        }

        /// <summary>An unchanged copy that keeps the source Id.</summary>
        public VariableDeclaration DuplicateWithId() => DuplicateWithId(_ => { });

        /// <summary>
        /// A copy with the same Id whose scope and prompt are copies too (the builder copies them),
        /// so changes to either leave the other untouched.
        /// </summary>
        public VariableDeclaration DeepClone() => new VariableDeclarationBuilder(this).Build();
    }
}
