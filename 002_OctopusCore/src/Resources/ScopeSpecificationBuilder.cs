/*
 * Mutable dictionary for assembling a ScopeSpecification from scratch, from a single field, or
 * from a copy of an existing specification. Set replaces any existing value for a field and
 * returns the builder for chaining. Build passes the entries to the filtering constructor, so
 * fields left with null or empty values are dropped.
 */
using System.Collections.Generic;

namespace Octopus.Core.Resources
{
    public class ScopeSpecificationBuilder : Dictionary<ScopeField, ScopeValue>
    {
        public ScopeSpecificationBuilder()
        {
        }

        public ScopeSpecificationBuilder(ScopeSpecification scope)
        {
            foreach (var p in scope)
            {
                this[p.Key] = p.Value;
            }
        }

        public ScopeSpecificationBuilder(ScopeField field, ScopeValue value)
        {
            Add(field, value);
        }

        public ScopeSpecificationBuilder Set(ScopeField field, params string[] values)
        {
            this[field] = new ScopeValue(values);
            return this;
        }

        public ScopeSpecificationBuilder Set(ScopeField field, ScopeValue value)
        {
            this[field] = value;
            return this;
        }

        public ScopeSpecification Build() => new ScopeSpecification(this);
    }
}
