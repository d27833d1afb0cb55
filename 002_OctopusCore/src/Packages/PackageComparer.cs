using System;
using System.Collections.Generic;

namespace Octopus.Core.Packages;

/// <summary>
/// Compares packages by their package id alone, ignoring case as the built-in feed's index does,
/// so one entry per package id survives a Distinct.
/// </summary>
public sealed class PackageComparer : IEqualityComparer<IPackage>
{
    public static readonly PackageComparer PackageId = new();

    PackageComparer()
    {
    }

    public bool Equals(IPackage? x, IPackage? y)
    {
        if (ReferenceEquals(x, y))
            return true;
        if (x is null || y is null)
            return false;
        return string.Equals(x.PackageId, y.PackageId, StringComparison.OrdinalIgnoreCase);
    }

    public int GetHashCode(IPackage obj) => StringComparer.OrdinalIgnoreCase.GetHashCode(obj.PackageId);
}
