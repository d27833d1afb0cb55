using System;
using System.Collections.Generic;
using Octopus.Variables;

namespace Octopus.Core.Model.Variables
{
    /// <summary>
    /// Compares variable declarations by value, so that the same variable held by two instances
    /// counts as one when a variable set's declarations are replaced: id, name, value, type,
    /// description, scope and whether it is prompted.
    /// </summary>
    public sealed class VariableDeclarationEqualityComparer : IEqualityComparer<VariableDeclaration>
    {
        public static readonly VariableDeclarationEqualityComparer Instance = new();

        VariableDeclarationEqualityComparer()
        {
        }

        public bool Equals(VariableDeclaration? x, VariableDeclaration? y)
        {
            if (ReferenceEquals(x, y)) return true;
            if (x is null || y is null) return false;
            return string.Equals(x.Id, y.Id, StringComparison.Ordinal)
                && string.Equals(x.Name, y.Name, StringComparison.Ordinal)
                && string.Equals(x.Value, y.Value, StringComparison.Ordinal)
                && x.Type == y.Type
                && string.Equals(x.Description, y.Description, StringComparison.Ordinal)
                && Equals(x.Scope, y.Scope)
                && x.IsPrompted == y.IsPrompted;
        }

        public int GetHashCode(VariableDeclaration obj)
            => HashCode.Combine(obj.Id, obj.Name, obj.Value, obj.Type);
    }
}
