using System.Diagnostics.CodeAnalysis;

namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;

/// <summary>
/// A variable dictionary that can be read and evaluated but not changed.
/// </summary>
public interface IImmutableVariableDictionary
{
    int? GetInt32(string variableName);

    bool GetFlag(string variableName, bool defaultValueIfUnset = false);

    /// <summary>
    /// The evaluated value, or the default when the variable is not set.
    /// </summary>
    [return: NotNullIfNotNull("defaultValueIfUnset")]
    string? Get(string variableName, string? defaultValueIfUnset = null);

    /// <summary>
    /// The value as stored, without evaluating the expressions in it.
    /// </summary>
    string? GetRaw(string variableName);

    /// <summary>
    /// The evaluated value and the error met while evaluating it, if any.
    /// </summary>
    (string?, string?) TryGet(string variableName);

    T GetEnum<T>(string value, T @default) where T : System.Enum;

    string SaveAsString();

    string? EvaluateIgnoringErrors(string expression);

    IList<string> GetStrings(string variableName, params char[] separators);
}
