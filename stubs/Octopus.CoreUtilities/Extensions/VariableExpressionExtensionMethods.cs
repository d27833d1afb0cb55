// Stand-in for the Octopus.CoreUtilities library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.CoreUtilities.Extensions;

public static class VariableExpressionExtensionMethods
{
    /// <summary>
    /// The variable expression that refers to the variable named <paramref name="name"/>:
    /// "Name" gives "#{Name}".
    /// </summary>
    public static string EncloseInOctostacheBraces(this string name) => "#{" + name + "}";
}
