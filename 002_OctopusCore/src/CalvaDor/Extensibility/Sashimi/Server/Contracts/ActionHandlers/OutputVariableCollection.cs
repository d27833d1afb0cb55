/*
 * Keeps one run's output variables in a dictionary keyed by name without regard to case, and shows
 * them both as a collection of variables and as a read-only lookup by name.
 */
using System.Collections;

namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;

/// <summary>
/// The output variables of one run, keyed by name without regard to case. Adding a variable whose
/// name is already there replaces the earlier one, as setting it by name does.
/// </summary>
public class OutputVariableCollection : ICollection<OutputVariable>, IReadOnlyDictionary<string, OutputVariable>
{
    readonly Dictionary<string, OutputVariable> variables = new(StringComparer.OrdinalIgnoreCase);

    public OutputVariable this[string name]
    {
        get => variables[name];
        set => variables[name] = value;
    }

    public int Count => variables.Count;

    public bool IsReadOnly => false;

    public IEnumerable<string> Keys => variables.Keys;

    public IEnumerable<OutputVariable> Values => variables.Values;

    /// <summary>
    /// Unlike Dictionary.Add this never throws on a taken name. Adding "Url" and then "URL" leaves
    /// one entry, the later one, and Count stays 1.
    /// </summary>
    public void Add(OutputVariable item) => variables[item.Name] = item;

    public void Clear() => variables.Clear();

    /// <summary>
    /// Matches by instance, not by name. Another variable that only shares the name gives false.
    /// </summary>
    public bool Contains(OutputVariable item) => variables.TryGetValue(item.Name, out var existing) && ReferenceEquals(existing, item);

    public bool ContainsKey(string key) => variables.ContainsKey(key);

    public bool TryGetValue(string key, [System.Diagnostics.CodeAnalysis.MaybeNullWhen(false)] out OutputVariable value) => variables.TryGetValue(key, out value);

    public void CopyTo(OutputVariable[] array, int arrayIndex) => variables.Values.CopyTo(array, arrayIndex);

    /// <summary>
    /// Removes only the exact instance stored, so a replaced variable cannot take out the one that
    /// replaced it.
    /// </summary>
    public bool Remove(OutputVariable item) => Contains(item) && variables.Remove(item.Name);

    public IEnumerator<OutputVariable> GetEnumerator() => variables.Values.GetEnumerator();

    /// <summary>
    /// Enumerating as a dictionary yields name/variable pairs, while the collection enumerator
    /// yields the variables alone.
    /// </summary>
    IEnumerator<KeyValuePair<string, OutputVariable>> IEnumerable<KeyValuePair<string, OutputVariable>>.GetEnumerator() => variables.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
