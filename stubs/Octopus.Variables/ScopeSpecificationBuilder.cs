// Stand-in for the Octopus.Variables library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.Variables
{
    /// <summary>A mutable scope that builds a <see cref="ScopeSpecification"/>.</summary>
    public class ScopeSpecificationBuilder : Dictionary<ScopeField, ScopeValue>
    {
        public ScopeSpecificationBuilder()
        {
        }

        public ScopeSpecificationBuilder(ScopeSpecification scope)
        {
            foreach (var p in scope)
                this[p.Key] = p.Value;
        }

        public ScopeSpecificationBuilder(ScopeField field, ScopeValue value)
        {
            Add(field, value);
        }

        public ScopeSpecificationBuilder(ScopeField field, params string[] values) : this(field, new ScopeValue(values))
        {
        }

        public ScopeSpecificationBuilder Set(ScopeField field, params string[] values)
        {
            this[field] = new ScopeValue(values);
            return this;
        }

        public ScopeSpecificationBuilder Set(ScopeField field, ScopeValue modelValue)
        {
            this[field] = modelValue;
            return this;
        }

        /// <summary>Sets the field only when a value is given.</summary>
        public ScopeSpecificationBuilder SetIfNotNull(ScopeField field, string? value)
        {
            if (value != null)
                this[field] = new ScopeValue(value);
            return this;
        }

        /// <summary>Marks the scope as the user's own ("User" = "true").</summary>
        public ScopeSpecificationBuilder SetUser() => Set(ScopeField.User, bool.TrueString);

        public ScopeSpecification Build() => new(this);
    }
}
