using System;
using System.Collections.Generic;
using Octopus.Versioning;

namespace Octopus.Core.Packages;

/// <summary>
/// Orders versions of any format: by their numbers, then a release above its pre-releases, then by the
/// release text. A missing version sorts lowest.
/// </summary>
public class TolerantVersionComparerWithReleaseNotes : IComparer<IVersion>
{
    public int Compare(IVersion? x, IVersion? y)
    {
        if (ReferenceEquals(x, y)) return 0;
        if (x is null) return -1;
        if (y is null) return 1;

        var byNumbers = x.Version.CompareTo(y.Version);
        if (byNumbers != 0) return byNumbers;

        if (x.IsPrerelease != y.IsPrerelease) return x.IsPrerelease ? -1 : 1;

        return string.Compare(x.Release ?? string.Empty, y.Release ?? string.Empty, StringComparison.OrdinalIgnoreCase);
    }
}
