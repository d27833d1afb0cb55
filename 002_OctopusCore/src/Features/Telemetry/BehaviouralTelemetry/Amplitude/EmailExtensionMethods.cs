/*
 * Extracts the lowercased domain part of an email address. It returns null for blank input, for
 * input with no "@", and for input with nothing after the "@".
 */
namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Amplitude;

public static class EmailExtensionMethods
{
    public static string? GetDomainFromEmail(this string email)
    {
        if (string.IsNullOrWhiteSpace(email)) return null;

        var indexOfAtSymbol = email.AtSymbolIndex();
        var domain = indexOfAtSymbol < 0 ? null : email.Substring(indexOfAtSymbol + 1).Trim();

        return !string.IsNullOrWhiteSpace(domain) ? domain.ToLowerInvariant() : null;
    }

    private static int AtSymbolIndex(this string email)
    {
        return email.IndexOf('@');
    }
}
