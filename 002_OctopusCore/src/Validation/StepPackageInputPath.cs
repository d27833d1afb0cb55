/*
 * Builds property paths into step package inputs, which are used as the names of validation
 * failures. A path is taken verbatim from a string or joined from segments, and Combine appends
 * one path to another with a dot or, for an index, directly.
 */
using System.Collections.Generic;
using System.Linq;

namespace Octopus.Core.Validation;

public class StepPackageInputPath
{
    private StepPackageInputPath(string path)
    {
        Path = path;
    }

    private StepPackageInputPath(IEnumerable<string> segments)
    {
        // Joins segments into one string; for example, segments items, 0 and name give
        // items[0].name.
        Path = string.Concat(segments.Select((segment, index) =>
        {
            // An empty segment also passes All and becomes [].
            if (segment.All(char.IsDigit))
                //The Path indicates an index into an array
                return $"[{segment}]";
            // Only the first segment goes without a leading dot; digit segments never get one,
            // wherever they fall.
            return index <= 0 ? segment : $".{segment}";
        }));
    }

    public string Path { get; }

    private bool IsIndex => Path.StartsWith('[');

    private bool IsEmpty => Path == string.Empty;

    public static StepPackageInputPath CreateFromPath(string path)
    {
        return new StepPackageInputPath(path);
    }

    public static StepPackageInputPath CreateFromSegments(IEnumerable<string> segments)
    {
        return new StepPackageInputPath(segments);
    }

    public StepPackageInputPath Combine(StepPackageInputPath other)
    {
        if (other.IsEmpty)
            return this;
        if (IsEmpty)
            return other;
        // An index attaches directly (a plus [2] gives a[2]) and a name attaches with a dot (a
        // plus b gives a.b).
        return new StepPackageInputPath(other.IsIndex ? Path + other.Path : Path + "." + other.Path);
    }
}
