/*
 * Holds one value tagged with its permission scope, and throws ArgumentException on null or, for
 * strings, on an empty or whitespace value, so " " is rejected too.
 */
using System;
using Octopus.Core.Model;
using Octopus.Core.Security.Permissions;

namespace Octopus.Core.Security.Restrictions
{
    public class ScopedValue<TValue>
    {
        public ScopedValue(PermissionScopeType scope, TValue value)
        {
            if (value is null || value is string stringValue && string.IsNullOrWhiteSpace(stringValue)) throw new ArgumentException("ScopedValues must not be created with blank/null values");

            Scope = scope;
            Value = value;
        }

        public PermissionScopeType Scope { get; }
        public TValue Value { get; }
    }
}
