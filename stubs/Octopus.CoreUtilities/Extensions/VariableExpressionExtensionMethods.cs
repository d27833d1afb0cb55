// Stand-in for the Octopus.CoreUtilities library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.CoreUtilities.Extensions;

public static class VariableExpressionExtensionMethods
{
    /// <summary>
    /// The variable expression that refers to the variable named <paramref name="name"/>:
    /// "Name" gives "#{Name}".
    /// </summary>
    public static string EncloseInOctostacheBraces(this string name) => "#{" + name + "}";

    static readonly System.Text.RegularExpressions.Regex OctostacheExpression = new(@"(?<!#)#\{[^}]*\}");

    /// <summary>
    /// Whether the text still holds a "#{...}" variable expression; "##{" is the escaped literal
    /// form and is not one.
    /// </summary>
    public static bool ContainsAnOctostacheExpression(this string? text)
        => !string.IsNullOrEmpty(text) && OctostacheExpression.IsMatch(text);
}
