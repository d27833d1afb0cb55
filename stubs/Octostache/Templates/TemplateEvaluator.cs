// Stand-in for the Octostache library (outside code that no registry here serves): written from this program's calls.
using System.Net;
using System.Security;
using System.Text;
using System.Text.Json;

namespace Octostache.Templates;

/// <summary>
/// Parses and evaluates the "#{...}" template language against a <see cref="VariableDictionary"/>.
/// </summary>
static class TemplateEvaluator
{
    [ThreadStatic] static HashSet<string>? evaluatingNames;

    public static string Evaluate(VariableDictionary variables, string template, out string? error)
    {
        error = null;
        if (!template.Contains("#{"))
            return template;

        if (!TemplateParser.TryParse(template, out var nodes, out var parseError))
        {
            error = parseError;
            return template;
        }

        var context = new Context(variables, Bindings.Empty);
        var output = new StringBuilder();
        Render(nodes, context, output);
        var messages = new List<string>();
        if (context.Unresolved.Count > 0)
            messages.Add("The following tokens were unable to be evaluated: " + string.Join(", ", context.Unresolved.Distinct().Select(t => "'" + t + "'")));
        messages.AddRange(context.Errors.Distinct());
        if (messages.Count > 0)
            error = string.Join(Environment.NewLine, messages);
        return output.ToString();
    }

    /// <summary>Evaluates a stored value, guarding against a value that refers back to its own name.</summary>
    public static string EvaluateVariableValue(VariableDictionary variables, string name, string raw, out string? error)
    {
        error = null;
        if (!raw.Contains("#{"))
            return raw;

        evaluatingNames ??= new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!evaluatingNames.Add(name))
            throw new RecursiveDefinitionException(name);
        try
        {
            return Evaluate(variables, raw, out error);
        }
        finally
        {
            evaluatingNames.Remove(name);
        }
    }

    public static bool IsTruthy(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return false;
        var trimmed = value.Trim();
        return !(trimmed == "0"
                 || trimmed.Equals("false", StringComparison.OrdinalIgnoreCase)
                 || trimmed.Equals("no", StringComparison.OrdinalIgnoreCase));
    }

    static void Render(IEnumerable<TemplateNode> nodes, Context context, StringBuilder output)
    {
        foreach (var node in nodes)
        {
            switch (node)
            {
                case TextNode text:
                    output.Append(text.Text);
                    break;
                case SubstitutionNode substitution:
                    RenderSubstitution(substitution, context, output);
                    break;
                case ConditionalNode conditional:
                    var holds = EvaluateCondition(conditional, context);
                    Render(holds ? conditional.Then : conditional.Else, context, output);
                    break;
                case RepetitionNode repetition:
                    foreach (var binding in Iterate(repetition.Collection, context))
                        Render(repetition.Body, context.With(repetition.Iterator, binding), output);
                    break;
            }
        }
    }

    static void RenderSubstitution(SubstitutionNode node, Context context, StringBuilder output)
    {
        var value = Resolve(node.Symbol, context)?.AsText();
        if (value != null)
        {
            foreach (var filter in node.Filters)
            {
                value = Filters.Apply(filter, value);
                if (value == null)
                    break;
            }
        }

        if (value == null)
        {
            context.Unresolved.Add(node.Source);
            output.Append(node.Source);
            return;
        }

        output.Append(value);
    }

    static bool EvaluateCondition(ConditionalNode node, Context context)
    {
        var left = Resolve(node.Symbol, context)?.AsText();
        bool result;
        if (node.Comparison == null)
        {
            result = IsTruthy(left);
        }
        else
        {
            var right = node.ComparisonLiteral ?? (node.ComparisonSymbol == null ? null : Resolve(node.ComparisonSymbol, context)?.AsText());
            var equal = string.Equals(left ?? "", right ?? "", StringComparison.Ordinal);
            result = node.Comparison == "==" ? equal : !equal;
        }
        return node.Negate ? !result : result;
    }

    static IEnumerable<Binding> Iterate(SymbolExpression collection, Context context)
    {
        var resolved = Resolve(collection, context);
        if (resolved == null)
            yield break;

        if (resolved.Json is { ValueKind: JsonValueKind.Array } array)
        {
            foreach (var element in array.EnumerateArray())
                yield return Binding.ForJson(element);
            yield break;
        }

        if (resolved.Name != null && context.Variables.HasIndexes(resolved.Name))
        {
            foreach (var index in context.Variables.GetIndexes(resolved.Name))
                yield return Binding.ForIndex(resolved.Name + "[" + index + "]", index);
            yield break;
        }

        var text = resolved.AsText();
        if (string.IsNullOrWhiteSpace(text))
            yield break;

        if (Json.TryParse(text, out var parsed) && parsed.ValueKind == JsonValueKind.Array)
        {
            foreach (var element in parsed.EnumerateArray())
                yield return Binding.ForJson(element);
            yield break;
        }

        foreach (var item in text.Split(',').Select(i => i.Trim()).Where(i => i.Length > 0))
            yield return Binding.ForText(item);
    }

    /// <summary>
    /// Finds what a symbol stands for: a loop variable, a variable stored under the full name, or
    /// a property inside a JSON value stored under a shorter name.
    /// </summary>
    static Resolution? Resolve(SymbolExpression symbol, Context context)
    {
        var segments = symbol.Segments.Select(s => s.Evaluate(context)).ToList();
        if (segments.Count == 0)
            return null;

        if (!segments[0].IsIndex && context.Bindings.TryGet(segments[0].Text, out var binding))
        {
            var rest = segments.Skip(1).ToList();
            switch (binding.Kind)
            {
                case BindingKind.Index:
                    if (rest.Count == 0)
                        return new Resolution { Text = binding.Text };
                    return ResolveName(binding.Name! + Render(rest), context);
                case BindingKind.Json:
                    return Navigate(binding.Json!.Value, rest);
                default:
                    return rest.Count == 0 ? new Resolution { Text = binding.Text } : null;
            }
        }

        return ResolveName(segments, context);
    }

    static Resolution? ResolveName(string name, Context context)
    {
        return ResolveName(SymbolParser.Parse(name).Segments.Select(s => s.Evaluate(context)).ToList(), context);
    }

    static Resolution? ResolveName(List<EvaluatedSegment> segments, Context context)
    {
        var fullName = Render(segments);
        if (context.Variables.TryGetRaw(fullName, out var raw) && raw != null)
        {
            var value = EvaluateVariableValue(context.Variables, fullName, raw, out var innerError);
            if (innerError != null)
                context.Errors.Add(innerError);
            return new Resolution { Name = fullName, Text = value };
        }

        for (var length = segments.Count - 1; length >= 1; length--)
        {
            var prefix = Render(segments.Take(length));
            if (!context.Variables.TryGetRaw(prefix, out var prefixRaw) || prefixRaw == null)
                continue;
            var prefixValue = EvaluateVariableValue(context.Variables, prefix, prefixRaw, out _);
            if (!Json.TryParse(prefixValue, out var json))
                continue;
            var navigated = Navigate(json, segments.Skip(length).ToList());
            if (navigated != null)
                return navigated;
        }

        return new Resolution { Name = fullName };
    }

    static Resolution? Navigate(JsonElement element, IReadOnlyList<EvaluatedSegment> path)
    {
        var current = element;
        foreach (var segment in path)
        {
            if (current.ValueKind == JsonValueKind.Array && int.TryParse(segment.Text, out var position))
            {
                if (position < 0 || position >= current.GetArrayLength())
                    return null;
                current = current[position];
            }
            else if (current.ValueKind == JsonValueKind.Object)
            {
                if (!TryGetProperty(current, segment.Text, out current))
                    return null;
            }
            else
            {
                return null;
            }
        }
        return new Resolution { Json = current };
    }

    static bool TryGetProperty(JsonElement element, string name, out JsonElement value)
    {
        if (element.TryGetProperty(name, out value))
            return true;
        foreach (var property in element.EnumerateObject())
        {
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                value = property.Value;
                return true;
            }
        }
        return false;
    }

    static string Render(IEnumerable<EvaluatedSegment> segments)
    {
        var builder = new StringBuilder();
        foreach (var segment in segments)
        {
            if (segment.IsIndex)
                builder.Append('[').Append(segment.Text).Append(']');
            else
            {
                if (builder.Length > 0) builder.Append('.');
                builder.Append(segment.Text);
            }
        }
        return builder.ToString();
    }

    internal sealed class Context
    {
        public Context(VariableDictionary variables, Bindings bindings, List<string>? unresolved = null, List<string>? errors = null)
        {
            Variables = variables;
            Bindings = bindings;
            Unresolved = unresolved ?? new List<string>();
            Errors = errors ?? new List<string>();
        }

        public VariableDictionary Variables { get; }
        public Bindings Bindings { get; }
        public List<string> Unresolved { get; }
        public List<string> Errors { get; }

        public Context With(string name, Binding binding) => new(Variables, Bindings.With(name, binding), Unresolved, Errors);

        /// <summary>Evaluates text that appears inside an index, such as Action[#{StepName}].</summary>
        public string EvaluateInline(string text)
        {
            if (!text.Contains("#{"))
                return text;
            if (!TemplateParser.TryParse(text, out var nodes, out _))
                return text;
            var output = new StringBuilder();
            Render(nodes, this, output);
            return output.ToString();
        }
    }

    sealed class Resolution
    {
        public string? Name { get; init; }
        public string? Text { get; init; }
        public JsonElement? Json { get; init; }

        public string? AsText()
        {
            if (Json is { } json)
                return json.ValueKind switch
                {
                    JsonValueKind.String => json.GetString(),
                    JsonValueKind.Null or JsonValueKind.Undefined => "",
                    _ => json.GetRawText()
                };
            return Text;
        }
    }

    static class Json
    {
        public static bool TryParse(string? text, out JsonElement element)
        {
            element = default;
            if (string.IsNullOrWhiteSpace(text))
                return false;
            var trimmed = text.TrimStart();
            if (trimmed[0] != '{' && trimmed[0] != '[')
                return false;
            try
            {
                using var document = JsonDocument.Parse(text);
                element = document.RootElement.Clone();
                return true;
            }
            catch (JsonException)
            {
                return false;
            }
        }
    }

    static class Filters
    {
        /// <summary>Applies one filter; an unknown filter gives null, so the token stays unresolved.</summary>
        public static string? Apply(FilterCall filter, string value)
        {
            switch (filter.Name.ToLowerInvariant())
            {
                case "tolower":
                    return value.ToLowerInvariant();
                case "toupper":
                    return value.ToUpperInvariant();
                case "trim":
                    return value.Trim();
                case "htmlescape":
                    return WebUtility.HtmlEncode(value);
                case "xmlescape":
                    return SecurityElement.Escape(value);
                case "jsonescape":
                    var quoted = JsonSerializer.Serialize(value);
                    return quoted.Substring(1, quoted.Length - 2);
                case "uriescape":
                    return Uri.EscapeDataString(value);
                // Octostache itself provides further filters, such as Format, Replace, Substring,
                // Truncate and ToBase64. In this stub those names, like any unknown name, reach
                // this branch. The token is then left in the output as written and reported as
                // unresolved, instead of being transformed.
                default:
                    return null;
            }
        }
    }
}

enum BindingKind
{
    Index,
    Json,
    Text
}

/// <summary>What a loop variable of "#{each}" stands for in one pass.</summary>
sealed class Binding
{
    Binding(BindingKind kind, string? name, string? text, JsonElement? json)
    {
        Kind = kind;
        Name = name;
        Text = text;
        Json = json;
    }

    public BindingKind Kind { get; }
    public string? Name { get; }
    public string? Text { get; }
    public JsonElement? Json { get; }

    public static Binding ForIndex(string itemName, string index) => new(BindingKind.Index, itemName, index, null);
    public static Binding ForJson(JsonElement element) => new(BindingKind.Json, null, null, element);
    public static Binding ForText(string text) => new(BindingKind.Text, null, text, null);
}

sealed class Bindings
{
    public static readonly Bindings Empty = new(null, null, null);

    readonly Bindings? parent;
    readonly string? name;
    readonly Binding? binding;

    Bindings(Bindings? parent, string? name, Binding? binding)
    {
        this.parent = parent;
        this.name = name;
        this.binding = binding;
    }

    public Bindings With(string variableName, Binding value) => new(this, variableName, value);

    public bool TryGet(string variableName, out Binding value)
    {
        for (var current = this; current != null; current = current.parent)
        {
            if (current.name != null && string.Equals(current.name, variableName, StringComparison.OrdinalIgnoreCase))
            {
                value = current.binding!;
                return true;
            }
        }
        value = null!;
        return false;
    }
}
