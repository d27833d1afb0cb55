using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Octopus.CoreUtilities.Extensions;
using spkl.Diffs;

namespace Octopus.Core.Features.Kubernetes.Diffing;

public static partial class UnifiedDiffGenerator
{
    /// <summary>
    /// The capture group makes Split keep each line break as its own token, so lines and breaks
    /// alternate.
    /// </summary>
    [GeneratedRegex(@"(\r\n|\r|\n)")]
    private static partial Regex LineSplitRegex();

    /// <summary>
    /// Returns null when the two texts have no line differences, so callers can tell "no change"
    /// from an empty diff.
    /// </summary>
    public static string? Generate(string original, string updated, int contextLines = 3, string originalFilename = "a.txt", string updatedFilename = "b.txt")
    {
        var originalResult = Tokenize(original);
        var updatedResult = Tokenize(updated);

        var myersDiff = new MyersDiff<string>(originalResult, updatedResult);

        var hunks = GenerateHunks(myersDiff, contextLines);

        if (hunks.None())
        {
            return null;
        }

        var result = new StringBuilder();
        result.AppendLine($"--- a/{originalFilename}");
        result.AppendLine($"+++ b/{updatedFilename}");

        foreach (var hunk in hunks)
        {
            result.Append(hunk);
        }

        return result.ToString();
    }

    private static string[] Tokenize(string value)
    {
        // For "a\nb" this gives ["a", "\n", "b"]; for "a\n" it gives ["a", "\n", ""].
        var tokens = LineSplitRegex().Split(value);

        // A trailing empty token after a final break is dropped so it is not diffed as an extra
        // line.
        if (string.IsNullOrWhiteSpace(tokens.Last()))
        {
            tokens = tokens.SkipLast(1).ToArray();
        }

        var result = new List<string>();

        for (var i = 0; i < tokens.Length; i++)
        {
            var token = tokens[i];

            // Odd indices are always break tokens, so each is appended to the line before it and
            // lines keep their own terminators.
            if (i % 2 != 0) // Because we split on the newline chars we need to reconstruct the line by concat'ine every 2 tokens
            {
                result[^1] += token;
            }
            else
            {
                result.Add(token);
            }
        }

        return result.ToArray();
    }

    private static List<Hunk> GenerateHunks(MyersDiff<string> diff, int contextLines)
    {
        // The coalesced list always ends with an empty Unchanged entry, so the last change group
        // still reaches the hunk-closing branch below.
        var coalescedResult = CoalesceCommonResultTypes(diff.GetResult().ToArray());

        if (coalescedResult.All(dr => dr.DiffResultType == DiffResultType.Unchanged))
        {
            return [];
        }

        var oldLineNo = 1;
        // Zero means no hunk is open; line numbers start at 1, so a real start is never zero.
        var oldStart = 0;

        var newLineNo = 1;
        var newStart = 0;

        var sectionLines = new List<string>();

        var hunks = new List<Hunk>();

        for (var i = 0; i < coalescedResult.Count; i++)
        {
            var (lines, type) = coalescedResult[i];

            if (type == DiffResultType.Unchanged)
            {
                if (oldStart > 0)
                {
                    // Add the context lines after the change
                    if (lines.Count <= contextLines * 2 && i < coalescedResult.Count - 2)
                    {
                        // If we have less than twice as many unchanged lines as we have context lines, we just include them in the diff as they will be a more compact representation than 2 separate hunks 
                        // And this is not the last chunk
                        sectionLines.AddRange(lines.Select(l => $" {l}"));
                    }
                    else
                    {
                        var trailingLinesCount = Math.Min(lines.Count, contextLines);
                        sectionLines.AddRange(lines.Take(trailingLinesCount).Select(l => $" {l}"));

                        // Counts run from the hunk start through the current position plus the
                        // trailing context, e.g. start 3, position 8, 3 trailing lines gives 8.
                        var hunk = new Hunk(oldStart, oldLineNo - oldStart + trailingLinesCount, newStart, newLineNo - newStart + trailingLinesCount, sectionLines);
                        hunks.Add(hunk);

                        oldStart = 0;
                        newStart = 0;
                        sectionLines = new List<string>();
                    }
                }

                oldLineNo += lines.Count;
                newLineNo += lines.Count;
            }
            else
            {
                if (oldStart == 0)
                {
                    var previous = i - 1;
                    var previousResult = previous < 0 ? null : coalescedResult[previous];

                    oldStart = oldLineNo;
                    newStart = newLineNo;

                    if (previousResult is not null)
                    {
                        // Add the leading context lines before the change
                        sectionLines = contextLines <= 0 ? [] : previousResult.Lines.TakeLast(contextLines).Select(l => " " + l).ToList();

                        // The start is pulled back by the number of leading context lines, e.g. a
                        // change at line 10 with 3 context lines starts at 7.
                        oldStart -= sectionLines.Count;
                        newStart -= sectionLines.Count;
                    }
                }

                var prefix = type == DiffResultType.Added ? "+" : "-";
                sectionLines.AddRange(lines.Select(l => prefix + l));

                // Added lines advance only the new-file counter and removed lines only the
                // old-file counter.
                if (type == DiffResultType.Added)
                {
                    newLineNo += lines.Count;
                }
                else
                {
                    oldLineNo += lines.Count;
                }
            }
        }

        foreach (var hunk in hunks)
        {
            for (var i = 0; i < hunk.Lines.Count; i++)
            {
                // Lines that still carry their break lose it here; only a line with no break gets
                // the marker, which can only be the final line of a text.
                if (hunk.Lines[i].EndsWith('\n') || hunk.Lines[i].EndsWith('\r'))
                {
                    hunk.Lines[i] = hunk.Lines[i].TrimEnd('\r', '\n');
                }
                else
                {
                    // If line does not end with a line break we need to indicate
                    // this with a special "No newline at end of file" line added to diff

                    // Insert the line after the current line (note that i < Lines.Count)
                    hunk.Lines.Insert(i + 1, @"\ No newline at end of file");

                    // Skip the line we added
                    ++i;
                }
            }
        }

        return hunks;
    }

    // This method takes something like [(R, A), (R, A), (A, A), (R, A)] and returns
    //
    // [(R, A),   // Removed Line A
    //  (R, A),   // Removed Line A
    //  (A, A)    // Line A
    //  (R, A),   // Removed Line A
    //  (U)]      // Dummy value to make dealing with comparing types easier
    // 
    // It transforms the ValueTuple list to be a report of different chunks in the diff, the types are called DiffResults.
    // We then use the chunks to generate diff report lines, and hunks
    private static List<DiffResult> CoalesceCommonResultTypes((ResultType, string, string)[] result)
    {
        // An empty input gives no groups, and GenerateHunks then returns no hunks.
        if (result.Length == 0)
        {
            return [];
        }

        var lastResultType = result[0].Item1;

        var lastResult = new DiffResult(
            [],
            FromResultType(lastResultType)
        );

        // The first group is created before the loop, so the first item never triggers a new
        // group.
        var weaved = new List<DiffResult> { lastResult };

        foreach (var (resultType, first, second) in result)
        {
            if (resultType != lastResultType)
            {
                lastResultType = resultType;

                lastResult = new DiffResult(
                    [],
                    FromResultType(resultType)
                );

                weaved.Add(lastResult);
            }

            switch (resultType)
            {
                // Unchanged lines are taken from the original text.
                case ResultType.A:
                case ResultType.Both:
                    lastResult.Lines.Add(first);
                    break;
                case ResultType.B:
                    lastResult.Lines.Add(second);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(resultType));
            }
        }

        // Sentinel so the last real group is always followed by an Unchanged entry.
        weaved.Add(new DiffResult(
            [],
            DiffResultType.Unchanged
        ));

        return weaved;
    }

    private static DiffResultType FromResultType(ResultType type)
    {
        return type switch
        {
            ResultType.A => DiffResultType.Removed,
            ResultType.B => DiffResultType.Added,
            ResultType.Both => DiffResultType.Unchanged,
            _ => throw new ArgumentOutOfRangeException(nameof(type), type, null)
        };
    }

    private enum DiffResultType
    {
        Unchanged,
        Added,
        Removed
    }

    private record DiffResult(List<string> Lines, DiffResultType DiffResultType);

    private record Hunk(int OldStart, int OldCount, int NewStart, int NewCount, IList<string> Lines)
    {
        /// <summary>
        /// Eg.  @@ -1,13 +1,13 @@
        /// </summary>
        public override string ToString()
        {
            var result = new StringBuilder();

            // Only display the count if greater than 1
            var oldCountString = OldCount > 1 ? $",{OldCount}" : null;
            // A count of 1 or less is omitted, e.g. "@@ -5 +5,2 @@".
            var newCountString = NewCount > 1 ? $",{NewCount}" : null;

            result.AppendLine($"@@ -{OldStart}{oldCountString} +{NewStart}{newCountString} @@");

            foreach (var line in Lines)
            {
                result.AppendLine(line);
            }

            return result.ToString();
        }
    }
}
