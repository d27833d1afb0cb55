/*
 * Exposes a read-only view over an Octostache VariableDictionary, forwarding each read and
 * evaluation call to it unchanged. Empty is one shared instance wrapping an empty dictionary.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Octopus.Core.Extensions;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;

namespace Octopus.Core.Model.Variables;

public class ImmutableVariableDictionary(Octostache.VariableDictionary variables) : IImmutableVariableDictionary
{
    public static IImmutableVariableDictionary Empty { get; } = new ImmutableVariableDictionary(new());

    public int? GetInt32(string variableName) => variables.GetInt32(variableName);
    public bool GetFlag(string variableName, bool defaultValueIfUnset = false) => variables.GetFlag(variableName, defaultValueIfUnset);
    
    [return: NotNullIfNotNull("defaultValueIfUnset")]
    public string? Get(string variableName, string? defaultValueIfUnset = null) => variables.Get(variableName, defaultValueIfUnset);
    public string? GetRaw(string variableName) => variables.GetRaw(variableName);
    /// <summary>
    /// Pairs the evaluated value with the string Octostache returns through its out parameter.
    /// </summary>
    public (string?, string?) TryGet(string variableName) => (variables.Get(variableName, out var outgoing), outgoing);

    /// <summary>
    /// An unset variable falls back to the default's name, which ToEnum then converts to T, so an
    /// unset variable yields the default itself.
    /// </summary>
    public T GetEnum<T>(string value, T @default) where T : System.Enum => variables.Get(value, @default.ToString()).ToEnum<T>();

    public string SaveAsString() => variables.SaveAsString();
    public string? EvaluateIgnoringErrors(string expression) => variables.Evaluate(expression)!;
    public IList<string> GetStrings(string variableName, params char[] separators) => variables.GetStrings(variableName, separators);
}
