/*
 * Checks and repairs single path segments against one shared character set, built once from the
 * platform's invalid path and file name characters plus braces.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Octopus.CoreUtilities.Extensions;

namespace Octopus.Core.Validation;

public class PathSegmentValidator
{
    private static readonly HashSet<char> NotAllowed;

    static PathSegmentValidator()
    {
        NotAllowed = new HashSet<char>();
        NotAllowed.AddRange(Path.GetInvalidPathChars());
        NotAllowed.AddRange(Path.GetInvalidFileNameChars());
        NotAllowed.AddRange(new[] { '{', '}' });
    }

    public static bool IsValid(string name)
    {
        return name.None(n => NotAllowed.Contains(n));
    }

    public static string MakeValid(string name)
    {
        // Each disallowed character becomes a hyphen before trimming, so "a:b " becomes "a-b" on
        // Windows.
        return new string(name.Select(c => NotAllowed.Contains(c) ? '-' : c).ToArray()).Trim();
    }
}
