using System;
using System.Collections.Generic;
using Octopus.Core.Model.NuGet;

namespace CalvaDor.Orchestration.ServerTasks.SynchronizeBuiltInPackageRepositoryIndex
{
    /// <summary>
    /// Equality for indexed packages. PackageVersion treats two entries as one package when their
    /// package ids match (ignoring case) and their versions are equal.
    /// </summary>
    public sealed class IndexedPackageComparer : IEqualityComparer<IndexedPackage>
    {
        public static readonly IndexedPackageComparer PackageVersion = new();

        IndexedPackageComparer()
        {
        }

        public bool Equals(IndexedPackage? x, IndexedPackage? y)
        {
            if (ReferenceEquals(x, y))
                return true;
            if (x is null || y is null)
                return false;

            return string.Equals(x.PackageId, y.PackageId, StringComparison.OrdinalIgnoreCase)
                   && Equals(x.Version, y.Version);
        }

        public int GetHashCode(IndexedPackage obj)
        {
            return HashCode.Combine(StringComparer.OrdinalIgnoreCase.GetHashCode(obj.PackageId ?? string.Empty), obj.Version);
        }
    }
}
