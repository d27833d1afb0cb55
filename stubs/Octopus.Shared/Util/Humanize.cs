// Stand-in for the Octopus.Shared library (outside code that no registry here serves): written from this program's calls.
using System.Globalization;

namespace Octopus.Shared.Util;

/// <summary>Words, lists, sizes and durations as a person reads them in messages and logs.</summary>
public static class Humanize
{
    /// <summary>The English plural of a noun ("release" → "releases", "policy" → "policies").</summary>
    public static string Plural(this string word)
    {
        if (string.IsNullOrEmpty(word)) return word;
        var lower = word.ToLowerInvariant();
        if (lower.EndsWith("y") && word.Length > 1 && !"aeiou".Contains(lower[^2]))
            return word[..^1] + (char.IsUpper(word[^1]) ? "IES" : "ies");
        if (lower.EndsWith("s") || lower.EndsWith("x") || lower.EndsWith("z") || lower.EndsWith("ch") || lower.EndsWith("sh"))
            return word + (char.IsUpper(word[^1]) ? "ES" : "es");
        return word + (word.Length > 1 && word.All(c => !char.IsLetter(c) || char.IsUpper(c)) ? "S" : "s");
    }

    /// <summary>The noun as it goes with a count: singular for one, plural otherwise.</summary>
    public static string Plural(this string word, int quantity) => quantity == 1 ? word : Plural(word);

    public static string Plural(this string word, long quantity) => quantity == 1 ? word : Plural(word);

    /// <summary>The count with the noun ("1 release", "3 releases").</summary>
    public static string QuantityString(this string word, int quantity) => quantity.ToString(CultureInfo.InvariantCulture) + " " + Plural(word, quantity);

    public static string QuantityString(this string word, long quantity) => quantity.ToString(CultureInfo.InvariantCulture) + " " + Plural(word, quantity);

    /// <summary>
    /// "a", "a and b", "a, b and c" (the binder word is "and" unless given). Null or empty entries
    /// are left out, so callers can collect checks that passed as nulls and join what remains.
    /// </summary>
    public static string ReadableJoin(this IEnumerable<string?> items, string binder = "and")
    {
        var list = items.Where(i => !string.IsNullOrEmpty(i)).Select(i => i!).ToList();
        return list.Count switch
        {
            0 => string.Empty,
            1 => list[0],
            _ => string.Join(", ", list.Take(list.Count - 1)) + " " + binder + " " + list[^1]
        };
    }

    /// <summary>The same join over any items, each written as its text.</summary>
    public static string ReadableJoin<T>(this IEnumerable<T> items, string binder = "and") =>
        ReadableJoin(items.Select(i => i?.ToString()), binder);

    public static string NewLineSeparate(this IEnumerable<string> items) => string.Join(Environment.NewLine, items);

    public static string CommaSeparate(this IEnumerable<string> items) => string.Join(", ", items);

    /// <summary>A duration in its largest whole unit ("less than a second", "1 minute", "3 hours", "2 days").</summary>
    public static string FriendlyDuration(this TimeSpan duration)
    {
        duration = duration.Duration();
        if (duration.TotalSeconds < 1) return "less than a second";
        if (duration.TotalMinutes < 1) return QuantityString("second", (int)duration.TotalSeconds);
        if (duration.TotalHours < 1) return QuantityString("minute", (int)duration.TotalMinutes);
        if (duration.TotalDays < 1) return QuantityString("hour", (int)duration.TotalHours);
        return QuantityString("day", (int)duration.TotalDays);
    }

    public static string FriendlyDuration(this TimeSpan? duration) => duration.HasValue ? FriendlyDuration(duration.Value) : string.Empty;

    /// <summary>A size in bytes in the largest unit that keeps it at or above one ("512 B", "1.5 MB").</summary>
    public static string ToFileSizeString(this long bytes) => FileSize(bytes, bytes.ToString(CultureInfo.InvariantCulture));

    public static string ToFileSizeString(this ulong bytes) => FileSize(bytes, bytes.ToString(CultureInfo.InvariantCulture));

    static string FileSize(double size, string wholeBytes)
    {
        string[] units = { "B", "KB", "MB", "GB", "TB", "PB", "EB" };
        var unit = 0;
        while (Math.Abs(size) >= 1024 && unit < units.Length - 1)
        {
            size /= 1024;
            unit++;
        }
        return unit == 0 ? $"{wholeBytes} B" : size.ToString("0.##", CultureInfo.InvariantCulture) + " " + units[unit];
    }

    public static string ToFileSizeString(this int bytes) => ToFileSizeString((long)bytes);

    public static string ToFileSizeString(this long? bytes) => bytes.HasValue ? ToFileSizeString(bytes.Value) : string.Empty;
}

/// <summary>Text cut to length, split into lines or re-encoded for the machines a script runs on.</summary>
public static class StringExtensionMethods
{
    /// <summary>At most <paramref name="maxLength"/> characters of the text (null stays null).</summary>
    public static string? Limit(this string? text, int maxLength)
        => text == null || text.Length <= maxLength ? text : text[..maxLength];

    /// <summary>At most <paramref name="maxLength"/> characters, the last three "..." when the text was cut.</summary>
    public static string? LimitWithEllipses(this string? text, int maxLength)
    {
        if (text == null || text.Length <= maxLength) return text;
        return maxLength <= 3 ? text[..maxLength] : text[..(maxLength - 3)] + "...";
    }

    /// <summary>The first line of the text, trimmed, cut to <paramref name="maxLength"/> with "..." when longer.</summary>
    public static string FirstLineTrimmedTo(this string? text, int maxLength)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        var firstLine = text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None)[0].Trim();
        return LimitWithEllipses(firstLine, maxLength)!;
    }

    /// <summary>The text as UTF-8 bytes that start with the byte-order mark.</summary>
    public static byte[] EncodeInUtf8Bom(this string text)
    {
        var encoding = new System.Text.UTF8Encoding(true);
        return encoding.GetPreamble().Concat(encoding.GetBytes(text)).ToArray();
    }
}

/// <summary>Line endings for the platform a script runs on.</summary>
public static class PlatformTextFormatter
{
    /// <summary>The text with every Windows or old Mac line ending made a single line feed.</summary>
    public static string ToUnixString(this string text) => text.Replace("\r\n", "\n").Replace("\r", "\n");
}

/// <summary>Makes a name unique among those already taken by adding a number to it.</summary>
public static class Uniquifier
{
    /// <summary>
    /// The name as given when it is free, else the name with the first free number written into
    /// <paramref name="format"/> ("-{0}" gives "name-1", "name-2" ...), counting from <paramref name="startAt"/>.
    /// </summary>
    public static string UniquifyString(this string name, Func<string, bool> isInUse, string format = "-{0}", int startAt = 1)
    {
        if (!isInUse(name)) return name;
        for (var i = startAt; ; i++)
        {
            var candidate = name + string.Format(CultureInfo.InvariantCulture, format, i);
            if (!isInUse(candidate)) return candidate;
        }
    }

    /// <summary>The name as given when it is free, else "name (1)", "name (2)" ...</summary>
    public static string UniquifyStringFriendly(this string name, Func<string, bool> isInUse)
        => UniquifyString(name, isInUse, " ({0})");
}

public static class SharedEnumerableExtensionMethods
{
    /// <summary>The items in blocks of at most <paramref name="blockSize"/>, in order.</summary>
    public static IEnumerable<T[]> BatchWithBlockSize<T>(this IEnumerable<T> source, int blockSize)
    {
        if (blockSize < 1) throw new ArgumentOutOfRangeException(nameof(blockSize));
        return source.Chunk(blockSize);
    }

    /// <summary>The items up to and including the first that meets the condition (all of them when none does).</summary>
    public static IEnumerable<T> TakeUntilIncluding<T>(this IEnumerable<T> source, Func<T, bool> predicate)
    {
        foreach (var item in source)
        {
            yield return item;
            if (predicate(item)) yield break;
        }
    }

    public static IEnumerable<string> NotNullOrWhiteSpace(this IEnumerable<string?> source)
        => source.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s!);

    /// <summary>The items without the nulls (lookups that found nothing are dropped).</summary>
    public static IEnumerable<T> NotNull<T>(this IEnumerable<T?> source) where T : class
        => source.Where(item => item is not null).Select(item => item!);
}

public static class EnumExtensionMethods
{
    /// <summary>The attribute of type <typeparamref name="T"/> on the enum member, or null.</summary>
    public static T? GetAttributeOfType<T>(this Enum value) where T : Attribute
    {
        var member = value.GetType().GetMember(value.ToString()).FirstOrDefault();
        return member == null ? null : (T?)member.GetCustomAttributes(typeof(T), false).FirstOrDefault();
    }
}

public static class AssemblyExtensionMethods
{
    /// <summary>The path of the program file the assembly runs from (the apphost, not the dll, when there is one).</summary>
    public static string FullProcessPath(this System.Reflection.Assembly assembly)
    {
        var location = assembly.Location;
        if (assembly == System.Reflection.Assembly.GetEntryAssembly() && Environment.ProcessPath is { } processPath)
            return processPath;
        return location;
    }

    /// <summary>
    /// The full path of the assembly's file. An assembly bundled into a single-file program has no
    /// file of its own: it is given the path its file would have in the program's folder.
    /// </summary>
    public static string FullLocalPath(this System.Reflection.Assembly assembly)
    {
        var location = assembly.Location;
        if (!string.IsNullOrEmpty(location))
            return Path.GetFullPath(location);
        return Path.Combine(AppContext.BaseDirectory, (assembly.GetName().Name ?? "program") + ".dll");
    }

    /// <summary>The file version the assembly was built with.</summary>
    public static string? GetFileVersion(this System.Reflection.Assembly assembly)
    {
        var attribute = (System.Reflection.AssemblyFileVersionAttribute?)Attribute.GetCustomAttribute(assembly, typeof(System.Reflection.AssemblyFileVersionAttribute));
        return attribute?.Version ?? (string.IsNullOrEmpty(assembly.Location) ? null : System.Diagnostics.FileVersionInfo.GetVersionInfo(assembly.Location).FileVersion);
    }

    /// <summary>
    /// A PascalCase name as words: a space before each capital that starts a new word
    /// ("DeploymentProcess" → "Deployment Process", "ServerTask" → "Server Task"); runs of capitals
    /// stay together ("APIKey" → "API Key").
    /// </summary>
    public static string SplitPascalCase(this string value)
    {
        if (string.IsNullOrEmpty(value)) return value;
        var result = new System.Text.StringBuilder(value.Length + 8);
        for (var i = 0; i < value.Length; i++)
        {
            var c = value[i];
            if (i > 0 && char.IsUpper(c))
            {
                var previous = value[i - 1];
                var nextIsLower = i + 1 < value.Length && char.IsLower(value[i + 1]);
                if (char.IsLower(previous) || char.IsDigit(previous) || (char.IsUpper(previous) && nextIsLower))
                    result.Append(' ');
            }
            result.Append(c);
        }
        return result.ToString();
    }
}
