/*
 * Pairs a value with its permission scope type, and compares string scoped values
 * case-insensitively by value alone.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using Octopus.Core.Security.Permissions;

namespace CalvaDor.Web.Infrastructure.Security.DocumentRestrictions
{
    public class ScopedValue<TValue>
    {
        public ScopedValue(PermissionScopeType scope, TValue value)
        {
            Scope = scope;
            Value = value;
        }

        public PermissionScopeType Scope { get; }

        public TValue Value { get; }
    }

    public class SingleScopeValueComparer : IEqualityComparer<ScopedValue<string>>
    {
        public bool Equals(ScopedValue<string> x, ScopedValue<string> y)
        {
            // Scope is ignored, so the same id under two scope types counts as equal. A null Value
            // throws, which is why callers filter out nulls before using this comparer.
            return x.Value.Equals(y.Value, StringComparison.OrdinalIgnoreCase);
        }

        public int GetHashCode(ScopedValue<string> value)
        {
            // The hash uses the same case-insensitive rule as Equals, so "Projects-1" and
            // "projects-1" fall into the same bucket.
            return StringComparer.OrdinalIgnoreCase.GetHashCode(value.Value);
        }
    }
}
