// Stand-in for the Octopus.Ocl library (outside code that no registry here serves): written from this program's calls.
using System.Collections;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Octopus.Ocl;

/// <summary>
/// Writes a document as OCL text, the form <see cref="OclParser"/> reads: one attribute or block a
/// line, nested bodies indented by <see cref="OclSerializerOptions.IndentDepth"/> characters, a blank
/// line around each block, and multi-line strings as heredocs closed by the options' tag.
/// </summary>
sealed class OclWriter
{
    static readonly Regex PlainName = new("^[A-Za-z_][A-Za-z0-9_.-]*$", RegexOptions.Compiled);
    readonly OclSerializerOptions options;
    readonly StringBuilder builder = new();

    public OclWriter(OclSerializerOptions options)
    {
        this.options = options;
    }

    public string Write(OclDocument document)
    {
        builder.Clear();
        WriteBody(document, 0);
        return builder.ToString();
    }

    /// <summary>A value as it would stand on one line, for messages and logs.</summary>
    public static string FormatInline(object? value)
    {
        var writer = new OclWriter(new OclSerializerOptions());
        writer.WriteValue(value, 0);
        return writer.builder.ToString();
    }

    void WriteBody(IEnumerable<IOclElement> elements, int depth)
    {
        IOclElement? previous = null;
        foreach (var element in elements)
        {
            if (previous != null && (previous is OclBody || element is OclBody))
                builder.Append('\n');

            switch (element)
            {
                case OclAttribute attribute:
                    Indent(depth);
                    builder.Append(FormatName(attribute.Name)).Append(" = ");
                    WriteValue(attribute.Value, depth);
                    builder.Append('\n');
                    break;
                case OclBlock block:
                    Indent(depth);
                    builder.Append(FormatName(block.Name));
                    foreach (var label in block.Labels)
                        builder.Append(' ').Append(Quote(label));
                    if (block.Count == 0)
                    {
                        builder.Append(" {}\n");
                        break;
                    }

                    builder.Append(" {\n");
                    WriteBody(block, depth + 1);
                    Indent(depth);
                    builder.Append("}\n");
                    break;
                case OclBody body:
                    // A document nested in a body contributes its elements in place.
                    WriteBody(body, depth);
                    break;
                default:
                    throw new OclException($"Cannot write the element '{element?.Name}' of type {element?.GetType().Name}");
            }

            previous = element;
        }
    }

    void WriteValue(object? value, int depth)
    {
        switch (value)
        {
            case null:
                builder.Append("null");
                return;
            case OclStringLiteral literal:
                WriteString(literal, depth);
                return;
            case string s:
                WriteString(OclStringLiteral.Create(s), depth);
                return;
            case char c:
                WriteString(OclStringLiteral.Create(c.ToString()), depth);
                return;
            case bool b:
                builder.Append(b ? "true" : "false");
                return;
            case Enum e:
                builder.Append(Quote(e.ToString()));
                return;
            case byte or sbyte or short or ushort or int or uint or long or ulong:
                builder.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
                return;
            case float f:
                builder.Append(f.ToString("R", CultureInfo.InvariantCulture));
                return;
            case double d:
                builder.Append(d.ToString("R", CultureInfo.InvariantCulture));
                return;
            case decimal m:
                builder.Append(m.ToString(CultureInfo.InvariantCulture));
                return;
            case DateTimeOffset dto:
                builder.Append(Quote(dto.ToString("O", CultureInfo.InvariantCulture)));
                return;
            case DateTime dt:
                builder.Append(Quote(dt.ToString("O", CultureInfo.InvariantCulture)));
                return;
            case IDictionary dictionary:
                WriteMap(dictionary, depth);
                return;
            case IEnumerable enumerable:
                WriteList(enumerable.Cast<object?>().ToList(), depth);
                return;
            default:
                WriteString(OclStringLiteral.Create(Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty), depth);
                return;
        }
    }

    void WriteMap(IDictionary dictionary, int depth)
    {
        if (dictionary.Count == 0)
        {
            builder.Append("{}");
            return;
        }

        builder.Append("{\n");
        foreach (DictionaryEntry entry in dictionary)
        {
            Indent(depth + 1);
            var key = Convert.ToString(entry.Key, CultureInfo.InvariantCulture) ?? string.Empty;
            builder.Append(FormatName(key)).Append(" = ");
            WriteValue(entry.Value, depth + 1);
            builder.Append('\n');
        }

        Indent(depth);
        builder.Append('}');
    }

    void WriteList(List<object?> items, int depth)
    {
        // Lists of plain values stay on one line; a list holding a map or a multi-line string puts
        // each item on its own line.
        var multiLine = items.Any(i => i is IDictionary || (i is string s && s.Contains('\n')) || (i is OclStringLiteral l && l.Format != OclStringLiteralFormat.SingleLineQuote));
        if (!multiLine)
        {
            builder.Append('[');
            for (var i = 0; i < items.Count; i++)
            {
                if (i > 0)
                    builder.Append(", ");
                WriteValue(items[i], depth);
            }

            builder.Append(']');
            return;
        }

        builder.Append("[\n");
        foreach (var item in items)
        {
            Indent(depth + 1);
            WriteValue(item, depth + 1);
            builder.Append(",\n");
        }

        Indent(depth);
        builder.Append(']');
    }

    void WriteString(OclStringLiteral literal, int depth)
    {
        var value = literal.Value;
        if (literal.Format == OclStringLiteralFormat.SingleLineQuote || !value.Contains('\n') && value.Length == 0)
        {
            builder.Append(Quote(value));
            return;
        }

        var lines = value.Split('\n');
        var tag = options.DefaultHeredocTag;
        // The closing tag must not stand alone as a line of the text itself.
        for (var n = 1; lines.Any(l => l.Trim() == tag); n++)
            tag = options.DefaultHeredocTag + n;

        if (literal.Format == OclStringLiteralFormat.Heredoc)
        {
            builder.Append("<<").Append(tag).Append('\n');
            foreach (var line in lines)
                builder.Append(line).Append('\n');
            builder.Append(tag);
            return;
        }

        builder.Append("<<-").Append(tag).Append('\n');
        foreach (var line in lines)
        {
            if (line.Length > 0)
                Indent(depth + 1);
            builder.Append(line).Append('\n');
        }

        Indent(depth + 1);
        builder.Append(tag);
    }

    void Indent(int depth) => builder.Append(options.IndentChar, depth * options.IndentDepth);

    static string FormatName(string name) => PlainName.IsMatch(name) ? name : Quote(name);

    static string Quote(string value)
    {
        var quoted = new StringBuilder(value.Length + 2);
        quoted.Append('"');
        foreach (var c in value)
        {
            switch (c)
            {
                case '"': quoted.Append("\\\""); break;
                case '\\': quoted.Append("\\\\"); break;
                case '\n': quoted.Append("\\n"); break;
                case '\r': quoted.Append("\\r"); break;
                case '\t': quoted.Append("\\t"); break;
                default:
                    if (char.IsControl(c))
                        quoted.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                    else
                        quoted.Append(c);
                    break;
            }
        }

        quoted.Append('"');
        return quoted.ToString();
    }
}
