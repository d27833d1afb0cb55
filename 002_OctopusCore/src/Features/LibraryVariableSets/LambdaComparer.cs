using System;
using System.Collections.Generic;

namespace Octopus.Core.Features.LibraryVariableSets;

/// <summary>
/// Compares items with the given function. Every item hashes alike, so set operations such as
/// Except decide by the function alone.
/// </summary>
public class LambdaComparer<T> : IEqualityComparer<T>
{
    readonly Func<T?, T?, bool> equals;

    public LambdaComparer(Func<T?, T?, bool> equals)
    {
        this.equals = equals;
    }

    public bool Equals(T? x, T? y) => equals(x, y);

    public int GetHashCode(T obj) => 0;
}
