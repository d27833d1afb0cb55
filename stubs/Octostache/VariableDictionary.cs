// Stand-in for the Octostache library (outside code that no registry here serves): written from this program's calls.
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using Octostache.Templates;

namespace Octostache;

/// <summary>
/// Named string values (names compare without regard to case) whose values may be templates:
/// "#{Name}" substitutes another variable, "#{if Name}...#{else}...#{/if}" and "#{unless ...}"
/// choose text, "#{each item in Collection}...#{/each}" repeats text, and "##{" writes a literal
/// "#{". A token that cannot be evaluated is left in the output as written and reported as an
/// error by the overloads that return one.
/// </summary>
public class VariableDictionary : IEnumerable<KeyValuePair<string, string?>>
{
    readonly Dictionary<string, string?> variables = new(StringComparer.OrdinalIgnoreCase);

    public VariableDictionary()
    {
    }

    /// <summary>The stored (unevaluated) value; setting replaces any value held under the name.</summary>
    public string? this[string name]
    {
        get => GetRaw(name);
        set => Set(name, value);
    }

    public void Set(string name, string? value)
    {
        if (name == null) throw new ArgumentNullException(nameof(name));
        variables[name] = value;
    }

    /// <summary>Collection-initializer form of <see cref="Set"/>: a repeated name takes the later value.</summary>
    public void Add(string name, string? value) => Set(name, value);

    public void SetStrings(string name, IEnumerable<string> values, string separator = ",")
    {
        Set(name, string.Join(separator, values.Where(v => !string.IsNullOrWhiteSpace(v))));
    }

    public string? GetRaw(string name)
    {
        return variables.TryGetValue(name, out var value) ? value : null;
    }

    [return: NotNullIfNotNull(nameof(defaultValue))]
    public string? Get(string name, string? defaultValue = null)
    {
        return Get(name, out _, defaultValue);
    }

    [return: NotNullIfNotNull(nameof(defaultValue))]
    public string? Get(string name, out string? error, string? defaultValue = null)
    {
        error = null;
        if (!variables.TryGetValue(name, out var raw) || raw == null)
            return defaultValue;
        return TemplateEvaluator.EvaluateVariableValue(this, name, raw, out error);
    }

    public string? Evaluate(string? expression)
    {
        return Evaluate(expression, out _);
    }

    public string? Evaluate(string? expression, out string? error)
    {
        error = null;
        if (expression == null)
            return null;
        return TemplateEvaluator.Evaluate(this, expression, out error);
    }

    /// <summary>
    /// As <see cref="Evaluate(string?, out string?)"/>; when <paramref name="haltOnError"/> is false a
    /// variable defined in terms of itself is reported through <paramref name="error"/> (the
    /// expression is given back unevaluated) instead of thrown.
    /// </summary>
    public string? Evaluate(string? expression, out string? error, bool haltOnError)
    {
        if (haltOnError)
            return Evaluate(expression, out error);
        try
        {
            return Evaluate(expression, out error);
        }
        catch (Templates.RecursiveDefinitionException ex)
        {
            error = ex.Message;
            return expression;
        }
    }

    /// <summary>
    /// Evaluates the expression and tells whether the result counts as true: anything but an empty
    /// result, "0", "false" or "no" (any case).
    /// </summary>
    public bool EvaluateTruthy(string? expression)
    {
        return TemplateEvaluator.IsTruthy(Evaluate(expression));
    }

    /// <summary>The evaluated value read as a boolean; an unset, blank or unreadable value gives the default.</summary>
    public bool GetFlag(string name, bool defaultValueIfUnset = false)
    {
        var value = Get(name);
        if (string.IsNullOrWhiteSpace(value))
            return defaultValueIfUnset;
        return bool.TryParse(value.Trim(), out var result) ? result : defaultValueIfUnset;
    }

    /// <summary>The evaluated value read as an integer, or null when unset or not a number.</summary>
    public int? GetInt32(string name)
    {
        var value = Get(name);
        return int.TryParse(value?.Trim(), out var result) ? result : null;
    }

    /// <summary>
    /// The evaluated value split on the separators (a comma when none are given), each part
    /// trimmed, blank parts dropped.
    /// </summary>
    public List<string> GetStrings(string name, params char[] separators)
    {
        var value = Get(name);
        if (string.IsNullOrWhiteSpace(value))
            return new List<string>();
        if (separators == null || separators.Length == 0)
            separators = new[] { ',' };
        return value.Split(separators)
            .Select(s => s.Trim())
            .Where(s => s.Length > 0)
            .ToList();
    }

    /// <summary>
    /// The distinct indexes used under a collection name, in the order first seen: for
    /// "Packages[web].Id" and "Packages[db].Id", GetIndexes("Packages") gives "web" and "db".
    /// </summary>
    public List<string> GetIndexes(string collectionName)
    {
        var prefix = collectionName + "[";
        var result = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in variables.Keys)
        {
            if (!name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                continue;
            var end = FindIndexEnd(name, prefix.Length);
            if (end < 0)
                continue;
            var index = name.Substring(prefix.Length, end - prefix.Length);
            if (seen.Add(index))
                result.Add(index);
        }
        return result;
    }

    static int FindIndexEnd(string name, int start)
    {
        var depth = 0;
        for (var i = start; i < name.Length; i++)
        {
            if (name[i] == '[') depth++;
            else if (name[i] == ']')
            {
                if (depth == 0) return i;
                depth--;
            }
        }
        return -1;
    }

    public List<string> GetNames() => variables.Keys.ToList();

    internal bool TryGetRaw(string name, out string? value) => variables.TryGetValue(name, out value);

    internal bool HasIndexes(string collectionName)
    {
        var prefix = collectionName + "[";
        return variables.Keys.Any(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The stored values as one JSON object of name to value (unevaluated).</summary>
    public string SaveAsString()
    {
        return JsonSerializer.Serialize(variables, new JsonSerializerOptions { WriteIndented = true });
    }

    public IEnumerator<KeyValuePair<string, string?>> GetEnumerator() => variables.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
