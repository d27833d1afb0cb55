/*
 * Treats two scoped strings as equal when their values match ignoring case, whatever their scopes,
 * with a hash computed the same way so hashed collections agree.
 */
using System;
using System.Collections.Generic;
using Octopus.Core.Model;

namespace Octopus.Core.Security.Restrictions
{
    public class SingleScopeValueComparer: IEqualityComparer<ScopedValue<string>>
    {
        public bool Equals(ScopedValue<string> x, ScopedValue<string> y) => x.Value.Equals(y.Value, StringComparison.OrdinalIgnoreCase);

        public int GetHashCode(ScopedValue<string> value) => StringComparer.OrdinalIgnoreCase.GetHashCode(value.Value);
    }
}
