namespace Octopus.Core.Security.Restrictions;

/// <summary>
/// Marks a name inside a message as code, so it stands out from the surrounding text.
/// </summary>
public static class CodeTextExtensionMethods
{
    public static string WrapForegroundInCode(this string text) => $"`{text}`";
}
