// Stand-in for the Octostache library (outside code that no registry here serves): written from this program's calls.
using System.Text;

namespace Octostache.Templates;

abstract class TemplateNode
{
}

sealed class TextNode(string text) : TemplateNode
{
    public string Text { get; } = text;
}

/// <summary>"#{Name}" or "#{Name | Filter}"; Source is the token as written.</summary>
sealed class SubstitutionNode(string source, SymbolExpression symbol, IReadOnlyList<FilterCall> filters) : TemplateNode
{
    public string Source { get; } = source;
    public SymbolExpression Symbol { get; } = symbol;
    public IReadOnlyList<FilterCall> Filters { get; } = filters;
}

/// <summary>"#{if Name}", "#{if Name == "text"}", "#{unless Name}" with an optional "#{else}".</summary>
sealed class ConditionalNode : TemplateNode
{
    public bool Negate { get; init; }
    public SymbolExpression Symbol { get; init; } = null!;
    public string? Comparison { get; init; }
    public string? ComparisonLiteral { get; init; }
    public SymbolExpression? ComparisonSymbol { get; init; }
    public List<TemplateNode> Then { get; } = new();
    public List<TemplateNode> Else { get; } = new();
}

/// <summary>"#{each item in Collection}...#{/each}".</summary>
sealed class RepetitionNode(string iterator, SymbolExpression collection) : TemplateNode
{
    public string Iterator { get; } = iterator;
    public SymbolExpression Collection { get; } = collection;
    public List<TemplateNode> Body { get; } = new();
}

sealed class FilterCall(string name, IReadOnlyList<string> arguments)
{
    public string Name { get; } = name;
    public IReadOnlyList<string> Arguments { get; } = arguments;
}

/// <summary>A dotted name with optional indexes, e.g. Octopus.Action[Deploy web].Output.Port.</summary>
sealed class SymbolExpression(IReadOnlyList<SymbolSegment> segments)
{
    public IReadOnlyList<SymbolSegment> Segments { get; } = segments;
}

sealed class SymbolSegment(string text, bool isIndex)
{
    public string Text { get; } = text;
    public bool IsIndex { get; } = isIndex;

    public EvaluatedSegment Evaluate(TemplateEvaluator.Context context) =>
        new(IsIndex ? context.EvaluateInline(Text) : Text, IsIndex);
}

readonly record struct EvaluatedSegment(string Text, bool IsIndex);

static class SymbolParser
{
    public static SymbolExpression Parse(string text)
    {
        var segments = new List<SymbolSegment>();
        var current = new StringBuilder();
        var i = 0;
        while (i < text.Length)
        {
            var c = text[i];
            if (c == '.')
            {
                AddName(segments, current);
                i++;
            }
            else if (c == '[')
            {
                AddName(segments, current);
                var end = FindClosingBracket(text, i + 1);
                if (end < 0)
                {
                    current.Append(text, i, text.Length - i);
                    break;
                }
                segments.Add(new SymbolSegment(text.Substring(i + 1, end - i - 1), true));
                i = end + 1;
            }
            else
            {
                current.Append(c);
                i++;
            }
        }
        AddName(segments, current);
        return new SymbolExpression(segments);
    }

    static void AddName(List<SymbolSegment> segments, StringBuilder current)
    {
        var name = current.ToString().Trim();
        current.Clear();
        if (name.Length > 0)
            segments.Add(new SymbolSegment(name, false));
    }

    static int FindClosingBracket(string text, int start)
    {
        var depth = 0;
        for (var i = start; i < text.Length; i++)
        {
            if (text[i] == '[') depth++;
            else if (text[i] == ']')
            {
                if (depth == 0) return i;
                depth--;
            }
        }
        return -1;
    }
}

static class TemplateParser
{
    sealed class Frame(TemplateNode? owner, string closer)
    {
        public TemplateNode? Owner { get; } = owner;
        public string Closer { get; } = closer;
        public bool InElse { get; set; }

        public List<TemplateNode> Target => Owner switch
        {
            ConditionalNode conditional => InElse ? conditional.Else : conditional.Then,
            RepetitionNode repetition => repetition.Body,
            _ => Root
        };

        public List<TemplateNode> Root { get; } = new();
    }

    public static bool TryParse(string template, out List<TemplateNode> nodes, out string? error)
    {
        nodes = new List<TemplateNode>();
        error = null;
        var stack = new Stack<Frame>();
        var root = new Frame(null, "");
        stack.Push(root);
        var text = new StringBuilder();

        void FlushText()
        {
            if (text.Length == 0) return;
            stack.Peek().Target.Add(new TextNode(text.ToString()));
            text.Clear();
        }

        var i = 0;
        while (i < template.Length)
        {
            var c = template[i];
            if (c == '#' && i + 2 < template.Length && template[i + 1] == '#' && template[i + 2] == '{')
            {
                // "##{" writes a literal "#{".
                text.Append("#{");
                i += 3;
                continue;
            }

            if (c == '#' && i + 1 < template.Length && template[i + 1] == '{')
            {
                var end = FindTokenEnd(template, i + 2);
                if (end < 0)
                {
                    text.Append(template, i, template.Length - i);
                    break;
                }

                var source = template.Substring(i, end - i + 1);
                var content = template.Substring(i + 2, end - i - 2).Trim();
                i = end + 1;

                if (content.Length == 0)
                {
                    text.Append(source);
                    continue;
                }

                FlushText();
                if (!AddTag(stack, source, content, out error))
                    return false;
                continue;
            }

            text.Append(c);
            i++;
        }

        FlushText();
        if (stack.Count > 1)
        {
            error = "A block in the template is not closed with '#{" + stack.Peek().Closer + "}'.";
            return false;
        }

        nodes = root.Root;
        return true;
    }

    static bool AddTag(Stack<Frame> stack, string source, string content, out string? error)
    {
        error = null;
        var keyword = FirstWord(content, out var rest);
        switch (keyword)
        {
            case "if":
            case "unless":
            {
                if (rest.Length == 0)
                    break;
                var node = ParseCondition(rest, keyword == "unless");
                stack.Peek().Target.Add(node);
                stack.Push(new Frame(node, "/" + keyword));
                return true;
            }
            case "else":
                if (rest.Length == 0)
                {
                    if (stack.Peek().Owner is not ConditionalNode || stack.Peek().InElse)
                    {
                        error = "'#{else}' appears outside an '#{if}' or '#{unless}' block.";
                        return false;
                    }
                    stack.Peek().InElse = true;
                    return true;
                }
                break;
            case "each":
            {
                var parts = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 3 || !parts[1].Equals("in", StringComparison.Ordinal))
                    break;
                var node = new RepetitionNode(parts[0], SymbolParser.Parse(string.Join(" ", parts.Skip(2))));
                stack.Peek().Target.Add(node);
                stack.Push(new Frame(node, "/each"));
                return true;
            }
            case "/if":
            case "/unless":
            case "/each":
                if (rest.Length == 0)
                {
                    if (stack.Count == 1 || stack.Peek().Closer != keyword)
                    {
                        error = $"'#{{{keyword}}}' does not close an open block.";
                        return false;
                    }
                    stack.Pop();
                    return true;
                }
                break;
        }

        stack.Peek().Target.Add(ParseSubstitution(source, content));
        return true;
    }

    static SubstitutionNode ParseSubstitution(string source, string content)
    {
        var parts = SplitTopLevel(content, '|');
        var symbol = SymbolParser.Parse(parts[0].Trim());
        var filters = parts.Skip(1)
            .Select(p => p.Trim())
            .Where(p => p.Length > 0)
            .Select(p =>
            {
                var words = SplitArguments(p);
                return new FilterCall(words[0], words.Skip(1).ToList());
            })
            .ToList();
        return new SubstitutionNode(source, symbol, filters);
    }

    static ConditionalNode ParseCondition(string condition, bool negate)
    {
        foreach (var comparison in new[] { "==", "!=" })
        {
            var position = condition.IndexOf(comparison, StringComparison.Ordinal);
            if (position < 0)
                continue;
            var left = condition.Substring(0, position).Trim();
            var right = condition.Substring(position + 2).Trim();
            var isLiteral = right.Length >= 2 && right[0] == '"' && right[^1] == '"';
            return new ConditionalNode
            {
                Negate = negate,
                Symbol = SymbolParser.Parse(left),
                Comparison = comparison,
                ComparisonLiteral = isLiteral ? right.Substring(1, right.Length - 2) : null,
                ComparisonSymbol = isLiteral ? null : SymbolParser.Parse(right)
            };
        }

        return new ConditionalNode { Negate = negate, Symbol = SymbolParser.Parse(condition) };
    }

    static string FirstWord(string content, out string rest)
    {
        var space = content.IndexOfAny(new[] { ' ', '\t', '\r', '\n' });
        if (space < 0)
        {
            rest = "";
            return content;
        }
        rest = content.Substring(space + 1).Trim();
        return content.Substring(0, space);
    }

    /// <summary>The position of the "}" closing a token, skipping brackets and nested tokens.</summary>
    static int FindTokenEnd(string template, int start)
    {
        var brackets = 0;
        var nested = 0;
        for (var i = start; i < template.Length; i++)
        {
            var c = template[i];
            if (c == '#' && i + 1 < template.Length && template[i + 1] == '{')
            {
                nested++;
                i++;
            }
            else if (c == '[') brackets++;
            else if (c == ']' && brackets > 0) brackets--;
            else if (c == '}')
            {
                if (nested > 0) nested--;
                else if (brackets == 0) return i;
            }
            else if (c == '\n' && brackets == 0 && nested == 0)
            {
                // A token never spans lines outside an index: this "#{" is plain text.
                return -1;
            }
        }
        return -1;
    }

    static List<string> SplitTopLevel(string content, char separator)
    {
        var parts = new List<string>();
        var current = new StringBuilder();
        var brackets = 0;
        var inQuotes = false;
        foreach (var c in content)
        {
            if (c == '"') inQuotes = !inQuotes;
            else if (!inQuotes && c == '[') brackets++;
            else if (!inQuotes && c == ']' && brackets > 0) brackets--;
            if (c == separator && brackets == 0 && !inQuotes)
            {
                parts.Add(current.ToString());
                current.Clear();
                continue;
            }
            current.Append(c);
        }
        parts.Add(current.ToString());
        return parts;
    }

    static List<string> SplitArguments(string text)
    {
        var words = new List<string>();
        var current = new StringBuilder();
        var inQuotes = false;
        foreach (var c in text)
        {
            if (c == '"')
            {
                inQuotes = !inQuotes;
                continue;
            }
            if (char.IsWhiteSpace(c) && !inQuotes)
            {
                if (current.Length > 0)
                {
                    words.Add(current.ToString());
                    current.Clear();
                }
                continue;
            }
            current.Append(c);
        }
        if (current.Length > 0)
            words.Add(current.ToString());
        return words;
    }
}
