namespace Octopus.Core.Util;

/// <summary>
/// Percent-encodes a value so it travels as one URL component: a path segment such as a branch
/// name ("feature/x" becomes "feature%2Fx") or a single telemetry value holding JSON.
/// </summary>
public static class UrlEncoder
{
    public static string Encode(string value) => Uri.EscapeDataString(value);
}
