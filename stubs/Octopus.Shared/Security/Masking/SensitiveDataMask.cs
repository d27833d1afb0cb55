// Stand-in for the Octopus.Shared library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.Shared.Security.Masking;

/// <summary>Gives the text that stands in the place of one sensitive value (a hash, a placeholder ...).</summary>
public delegate string CustomStringMasker(string sensitiveValue);

/// <summary>Replaces every instance of the sensitive values it knows in a text with a mask.</summary>
public class SensitiveDataMask
{
    /// <summary>What a sensitive value shows as.</summary>
    public const string Mask = "********";

    readonly HashSet<string> values = new(StringComparer.Ordinal);
    string[] longestFirst = Array.Empty<string>();

    public void MaskInstancesOf(IEnumerable<string?> sensitiveValues)
    {
        foreach (var value in sensitiveValues)
        {
            if (!string.IsNullOrEmpty(value)) values.Add(value);
        }
        longestFirst = SensitiveTextScanner.LongestFirst(values);
    }

    public void MaskInstancesOf(string sensitiveValue) => MaskInstancesOf(new[] { sensitiveValue });

    /// <summary>The text with each sensitive value in it replaced by <see cref="Mask"/> (null stays null).</summary>
    public string? ApplyTo(string? text)
    {
        if (string.IsNullOrEmpty(text) || longestFirst.Length == 0) return text;
        return SensitiveTextScanner.Replace(text, longestFirst, null);
    }
}

/// <summary>
/// The mask for a stream of messages that each carry arguments of type <typeparamref name="TArgs"/>:
/// a value with line breaks can span several messages, so messages whose end could be the start
/// of such a value are held back (in <see cref="SensitiveDataMaskState{TArgs}"/>) until the next
/// message or a flush shows whether it is.
/// </summary>
public class SensitiveDataMask<TArgs>
{
    public const string Mask = SensitiveDataMask.Mask;

    readonly SensitiveDataMaskState<TArgs> state;
    readonly CustomStringMasker? customStringMasker;

    public SensitiveDataMask(SensitiveDataMaskState<TArgs> state, CustomStringMasker? customStringMasker = null)
    {
        this.state = state;
        this.customStringMasker = customStringMasker;
    }

    /// <summary>Masks the message and hands it on, or holds it back while it may end in the first lines of a value.</summary>
    public void ApplyTo(string text, TArgs args, IReadOnlyList<string> sensitiveValues, Action<string, TArgs> output)
    {
        var order = state.DeferredActionArgs.Count == 0 ? 0 : state.DeferredActionArgs.Max(d => d.Order) + 1;
        state.DeferredActionArgs.Add(new DeferredActionArgs<TArgs>(order, text ?? string.Empty, args));

        var longestFirst = SensitiveTextScanner.LongestFirst(sensitiveValues);
        var joined = string.Join("\n", state.DeferredActionArgs.OrderBy(d => d.Order).Select(d => d.SerialisedText));
        var heldPrefix = SensitiveTextScanner.OpenMultiLinePrefix(joined, longestFirst);
        state.LastSearchPath = heldPrefix;
        if (heldPrefix != null) return;

        Emit(longestFirst, output);
    }

    /// <summary>Masks and hands on every message still held back.</summary>
    public void Flush(IReadOnlyList<string> sensitiveValues, Action<string, TArgs> output)
    {
        state.LastSearchPath = null;
        if (state.DeferredActionArgs.Count == 0) return;
        Emit(SensitiveTextScanner.LongestFirst(sensitiveValues), output);
    }

    void Emit(string[] longestFirst, Action<string, TArgs> output)
    {
        var pending = state.DeferredActionArgs.OrderBy(d => d.Order).ToList();
        state.DeferredActionArgs.Clear();
        var masked = SensitiveTextScanner.ReplaceAcross(pending.Select(d => d.SerialisedText).ToList(), longestFirst, customStringMasker);
        for (var i = 0; i < pending.Count; i++)
            output(masked[i], pending[i].ActionArgs);
    }
}

/// <summary>What a <see cref="SensitiveDataMask{TArgs}"/> holds between messages; kept with the log's state.</summary>
public class SensitiveDataMaskState<TArgs>
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>The start of a value with line breaks that the held-back messages end in, if any.</summary>
    public string? LastSearchPath { get; set; }

    public List<DeferredActionArgs<TArgs>> DeferredActionArgs { get; set; } = new();
}

/// <summary>One message held back, with the arguments it is to be handed on with.</summary>
public class DeferredActionArgs<TArgs>
{
    public DeferredActionArgs(int order, string serialisedText, TArgs actionArgs)
    {
        Order = order;
        SerialisedText = serialisedText;
        ActionArgs = actionArgs;
    }

    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public int Order { get; set; }
    public string SerialisedText { get; set; }
    public TArgs ActionArgs { get; set; }
}

/// <summary>Finds sensitive values in text: leftmost first, the longest value where several start at one place.</summary>
static class SensitiveTextScanner
{
    public static string[] LongestFirst(IEnumerable<string> values)
        => values.Where(v => !string.IsNullOrEmpty(v)).Distinct(StringComparer.Ordinal).OrderByDescending(v => v.Length).ToArray();

    static List<(int Start, int Length, string Value)> Find(string text, string[] longestFirst)
    {
        var matches = new List<(int, int, string)>();
        if (longestFirst.Length == 0) return matches;
        var position = 0;
        while (position < text.Length)
        {
            string? hit = null;
            foreach (var value in longestFirst)
            {
                if (value.Length <= text.Length - position && string.CompareOrdinal(text, position, value, 0, value.Length) == 0)
                {
                    hit = value;
                    break;
                }
            }
            if (hit == null)
            {
                position++;
                continue;
            }
            matches.Add((position, hit.Length, hit));
            position += hit.Length;
        }
        return matches;
    }

    public static string Replace(string text, string[] longestFirst, CustomStringMasker? customStringMasker)
        => ReplaceAcross(new List<string> { text }, longestFirst, customStringMasker)[0];

    /// <summary>
    /// Masks the messages as if they were one text with a line break between each two, so a value
    /// that spans messages is found; each message keeps the part of the mask that falls in it.
    /// </summary>
    public static string[] ReplaceAcross(IReadOnlyList<string> messages, string[] longestFirst, CustomStringMasker? customStringMasker)
    {
        var joined = string.Join("\n", messages);
        var matches = Find(joined, longestFirst);
        var result = new string[messages.Count];
        var offset = 0;
        var m = 0;
        for (var i = 0; i < messages.Count; i++)
        {
            var start = offset;
            var end = offset + messages[i].Length;
            var builder = new System.Text.StringBuilder();
            var position = start;
            while (m < matches.Count && matches[m].Start + matches[m].Length <= start) m++;
            for (var k = m; k < matches.Count && matches[k].Start < end; k++)
            {
                var (matchStart, matchLength, value) = matches[k];
                var from = Math.Max(matchStart, start);
                var to = Math.Min(matchStart + matchLength, end);
                if (from > position) builder.Append(joined, position, from - position);
                if (matchStart >= start)
                    builder.Append(customStringMasker?.Invoke(value) ?? SensitiveDataMask.Mask);
                else if (customStringMasker == null && to > from)
                    builder.Append(SensitiveDataMask.Mask);
                position = Math.Max(position, to);
            }
            if (position < end) builder.Append(joined, position, end - position);
            result[i] = builder.ToString();
            offset = end + 1;
        }
        return result;
    }

    /// <summary>
    /// The start of a value with line breaks that the text ends in, cut where a line break of the
    /// value comes next (so the next message could carry on with it); null when there is none.
    /// </summary>
    public static string? OpenMultiLinePrefix(string text, string[] longestFirst)
    {
        foreach (var value in longestFirst)
        {
            if (value.IndexOf('\n') < 0) continue;
            for (var k = value.Length - 1; k >= 0; k--)
            {
                if (value[k] != '\n') continue;
                var prefix = value[..k];
                if (text.EndsWith(prefix, StringComparison.Ordinal) && !text.EndsWith(value, StringComparison.Ordinal))
                    return prefix;
            }
        }
        return null;
    }
}
