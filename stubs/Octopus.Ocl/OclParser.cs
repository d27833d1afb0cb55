// Stand-in for the Octopus.Ocl library (outside code that no registry here serves): written from this program's calls.
using System.Globalization;
using System.Text;

namespace Octopus.Ocl;

/// <summary>
/// Reads OCL text into a document. The grammar:
/// <code>
/// body      = { attribute | block } , each on its own line
/// attribute = name "=" value
/// block     = name { "label" | name } "{" body "}"
/// value     = "string" | &lt;&lt;TAG heredoc | &lt;&lt;-TAG heredoc | number | true | false | null
///           | "[" value { "," value } [","] "]" | "{" key ("=" | ":") value { ("," | newline) ... } "}"
/// </code>
/// Comments start with '#' or '//' and run to the end of the line, or stand between '/*' and '*/'.
/// </summary>
sealed class OclParser
{
    readonly string text;
    int position;
    int line = 1;

    OclParser(string text)
    {
        this.text = text.Replace("\r\n", "\n");
    }

    public static OclDocument Parse(string? text)
    {
        var parser = new OclParser(text ?? string.Empty);
        var elements = parser.ParseBody(topLevel: true);
        return new OclDocument(elements);
    }

    List<IOclElement> ParseBody(bool topLevel)
    {
        var elements = new List<IOclElement>();
        while (true)
        {
            SkipWhiteSpaceAndNewLines();
            if (AtEnd)
            {
                if (!topLevel)
                    throw Error("The file ended inside a block: a '}' is missing");
                return elements;
            }

            if (Current == '}')
            {
                if (topLevel)
                    throw Error("Unexpected '}'");
                position++;
                return elements;
            }

            var name = Current == '"' ? ReadQuotedString() : ReadName();
            SkipWhiteSpace();
            if (!AtEnd && Current == '=')
            {
                position++;
                SkipWhiteSpace();
                var value = ReadValue();
                elements.Add(new OclAttribute(name, value));
                EndOfEntry();
                continue;
            }

            var labels = new List<string>();
            while (true)
            {
                SkipWhiteSpace();
                if (AtEnd)
                    throw Error($"Expected '=' or '{{' after '{name}'");
                if (Current == '"')
                {
                    labels.Add(ReadQuotedString());
                    continue;
                }

                if (IsNameStart(Current))
                {
                    labels.Add(ReadName());
                    continue;
                }

                break;
            }

            if (Current != '{')
                throw Error($"Expected '=' or '{{' after '{name}', found '{Current}'");
            position++;
            var body = ParseBody(topLevel: false);
            elements.Add(new OclBlock(name, labels, body));
            EndOfEntry();
        }
    }

    // After an attribute or a block only white space, a comment, a newline, or the closing brace of
    // the enclosing block may follow on the same line.
    void EndOfEntry()
    {
        SkipWhiteSpace();
        if (AtEnd || Current == '\n' || Current == '}')
            return;
        throw Error($"Unexpected '{Current}': each attribute and block must stand on its own line");
    }

    object? ReadValue()
    {
        if (AtEnd)
            throw Error("Expected a value");

        var c = Current;
        if (c == '\n')
            throw Error("Expected a value before the end of the line");
        if (c == '"')
            return ReadQuotedString();
        if (c == '<' && Peek(1) == '<')
            return ReadHeredoc();
        if (c == '[')
            return ReadList();
        if (c == '{')
            return ReadMap();
        if (c == '-' || c == '+' || char.IsDigit(c))
            return ReadNumber();
        if (IsNameStart(c))
        {
            var word = ReadName();
            return word switch
            {
                "true" => true,
                "false" => false,
                "null" => null,
                _ => throw Error($"Unexpected '{word}': a text value must be quoted")
            };
        }

        throw Error($"Unexpected '{c}' where a value was expected");
    }

    object ReadNumber()
    {
        var start = position;
        if (Current == '-' || Current == '+')
            position++;
        var isDecimal = false;
        while (!AtEnd && (char.IsDigit(Current) || Current == '.' || Current == 'e' || Current == 'E' ||
                          ((Current == '-' || Current == '+') && (text[position - 1] == 'e' || text[position - 1] == 'E'))))
        {
            if (!char.IsDigit(Current))
                isDecimal = true;
            position++;
        }

        var token = text.Substring(start, position - start);
        if (!isDecimal && long.TryParse(token, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var whole))
            return whole;
        if (decimal.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
            return number;
        throw Error($"'{token}' is not a number");
    }

    object?[] ReadListItems()
    {
        position++; // [
        var items = new List<object?>();
        while (true)
        {
            SkipWhiteSpaceAndNewLines();
            if (AtEnd)
                throw Error("The file ended inside a list: a ']' is missing");
            if (Current == ']')
            {
                position++;
                return items.ToArray();
            }

            items.Add(ReadValue());
            SkipWhiteSpaceAndNewLines();
            if (AtEnd)
                throw Error("The file ended inside a list: a ']' is missing");
            if (Current == ',')
            {
                position++;
                continue;
            }

            if (Current != ']')
                throw Error($"Expected ',' or ']' in a list, found '{Current}'");
        }
    }

    object ReadList()
    {
        var items = ReadListItems();
        // A list of strings (and an empty list) is read as string[]; other lists keep their values.
        if (items.All(i => i is string))
            return items.Cast<string>().ToArray();
        return items;
    }

    Dictionary<string, object?> ReadMap()
    {
        position++; // {
        var map = new Dictionary<string, object?>();
        while (true)
        {
            SkipWhiteSpaceAndNewLines();
            if (AtEnd)
                throw Error("The file ended inside a map: a '}' is missing");
            if (Current == '}')
            {
                position++;
                return map;
            }

            var key = Current == '"' ? ReadQuotedString() : ReadName();
            SkipWhiteSpace();
            if (AtEnd || (Current != '=' && Current != ':'))
                throw Error($"Expected '=' after the key '{key}'");
            position++;
            SkipWhiteSpace();
            var value = ReadValue();
            if (map.ContainsKey(key))
                throw Error($"The key '{key}' appears twice in a map");
            map[key] = value;
            SkipWhiteSpace();
            if (!AtEnd && Current == ',')
                position++;
        }
    }

    string ReadQuotedString()
    {
        position++; // opening quote
        var builder = new StringBuilder();
        while (true)
        {
            if (AtEnd || Current == '\n')
                throw Error("A quoted string is not closed on its line");
            var c = Current;
            position++;
            if (c == '"')
                return builder.ToString();
            if (c != '\\')
            {
                builder.Append(c);
                continue;
            }

            if (AtEnd)
                throw Error("A quoted string ends with a lone '\\'");
            var escaped = Current;
            position++;
            switch (escaped)
            {
                case 'n': builder.Append('\n'); break;
                case 'r': builder.Append('\r'); break;
                case 't': builder.Append('\t'); break;
                case '"': builder.Append('"'); break;
                case '\\': builder.Append('\\'); break;
                case 'u':
                    builder.Append(ReadUnicodeEscape(4));
                    break;
                case 'U':
                    builder.Append(ReadUnicodeEscape(8));
                    break;
                default:
                    throw Error($"Unknown escape '\\{escaped}' in a quoted string");
            }
        }
    }

    string ReadUnicodeEscape(int digits)
    {
        if (position + digits > text.Length)
            throw Error("A unicode escape is cut short");
        var hex = text.Substring(position, digits);
        if (!int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var code))
            throw Error($"'{hex}' is not a hexadecimal number");
        position += digits;
        return char.ConvertFromUtf32(code);
    }

    string ReadHeredoc()
    {
        position += 2; // <<
        var indented = false;
        if (!AtEnd && Current == '-')
        {
            indented = true;
            position++;
        }

        var tag = ReadName();
        SkipWhiteSpace();
        if (AtEnd || Current != '\n')
            throw Error($"A heredoc must start a new line after its tag '{tag}'");
        position++;
        line++;
        var startLine = line;

        var lines = new List<string>();
        while (true)
        {
            if (AtEnd)
                throw Error($"The heredoc that starts on line {startLine - 1} is not closed by '{tag}'");
            var end = text.IndexOf('\n', position);
            var content = end < 0 ? text.Substring(position) : text.Substring(position, end - position);
            position = end < 0 ? text.Length : end;
            if (content.Trim() == tag && (indented || content == tag))
                break;
            lines.Add(content);
            if (end >= 0)
            {
                position++;
                line++;
            }
        }

        if (indented)
        {
            var indentation = lines.Where(l => l.Trim().Length > 0)
                                   .Select(l => l.Length - l.TrimStart().Length)
                                   .DefaultIfEmpty(0)
                                   .Min();
            lines = lines.Select(l => l.Length >= indentation ? l.Substring(indentation) : l.TrimStart()).ToList();
        }

        return string.Join("\n", lines);
    }

    string ReadName()
    {
        if (AtEnd || !IsNameStart(Current))
            throw Error(AtEnd ? "Expected a name" : $"Unexpected '{Current}' where a name was expected");
        var start = position;
        while (!AtEnd && IsNamePart(Current))
            position++;
        return text.Substring(start, position - start);
    }

    static bool IsNameStart(char c) => char.IsLetter(c) || c == '_';

    static bool IsNamePart(char c) => char.IsLetterOrDigit(c) || c == '_' || c == '-' || c == '.';

    void SkipWhiteSpace()
    {
        while (!AtEnd)
        {
            var c = Current;
            if (c == ' ' || c == '\t' || c == '\r')
            {
                position++;
            }
            else if (c == '#' || (c == '/' && Peek(1) == '/'))
            {
                while (!AtEnd && Current != '\n')
                    position++;
            }
            else if (c == '/' && Peek(1) == '*')
            {
                var end = text.IndexOf("*/", position + 2, StringComparison.Ordinal);
                if (end < 0)
                    throw Error("A '/*' comment is not closed");
                line += text.Substring(position, end - position).Count(ch => ch == '\n');
                position = end + 2;
            }
            else
            {
                return;
            }
        }
    }

    void SkipWhiteSpaceAndNewLines()
    {
        while (true)
        {
            SkipWhiteSpace();
            if (AtEnd || Current != '\n')
                return;
            position++;
            line++;
        }
    }

    bool AtEnd => position >= text.Length;

    char Current => text[position];

    char Peek(int offset) => position + offset < text.Length ? text[position + offset] : '\0';

    OclException Error(string message) => new($"{message} (line {line})");
}
