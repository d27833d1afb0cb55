// Stand-in for the Octopus.Shared library (outside code that no registry here serves): written from this program's calls.
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;

namespace Octopus.Shared.Util;

/// <summary>
/// The machine's domain membership and the account names a service is installed under
/// (DOMAIN\Username), read from the directory paths the user picker returns.
/// </summary>
public static class ActiveDirectory
{
    /// <summary>True when the machine belongs to a domain (it has a domain of membership).</summary>
    public static bool IsMachineConnectedToDomain()
    {
        try
        {
            return !string.IsNullOrWhiteSpace(IPGlobalProperties.GetIPGlobalProperties().DomainName);
        }
        catch (NetworkInformationException)
        {
            return false;
        }
    }

    /// <summary>
    /// The account a directory path names, as DOMAIN\Username: WinNT://DOMAIN/user and
    /// WinNT://WORKGROUP/MACHINE/user give DOMAIN\user and MACHINE\user; an LDAP (or GC) path gives its
    /// first DC part and its CN, e.g. LDAP://CN=Jo,OU=Staff,DC=corp,DC=example gives CORP\Jo. Any other
    /// text is returned as it is.
    /// </summary>
    public static string GetDomainName(string path)
    {
        var schemeEnd = path.IndexOf("://", StringComparison.Ordinal);
        if (schemeEnd < 0)
            return path;

        var scheme = path.Substring(0, schemeEnd);
        var rest = path.Substring(schemeEnd + 3);

        if (scheme.Equals("WinNT", StringComparison.OrdinalIgnoreCase))
        {
            var parts = rest.Split('/', StringSplitOptions.RemoveEmptyEntries);
            return parts.Length >= 2 ? parts[^2] + "\\" + parts[^1] : parts.Length == 1 ? parts[0] : path;
        }

        if (scheme.Equals("LDAP", StringComparison.OrdinalIgnoreCase) || scheme.Equals("GC", StringComparison.OrdinalIgnoreCase))
        {
            // A server may stand before the distinguished name: LDAP://server/CN=...
            var slash = rest.IndexOf('/');
            var distinguishedName = slash >= 0 && !rest.Substring(0, slash).Contains('=') ? rest.Substring(slash + 1) : rest;
            var parts = Regex.Split(distinguishedName, @"(?<!\\),")
                .Select(p => p.Split('=', 2))
                .Where(p => p.Length == 2)
                .Select(p => (Key: p[0].Trim(), Value: p[1].Trim().Replace("\\,", ",")))
                .ToList();
            var commonName = parts.FirstOrDefault(p => p.Key.Equals("CN", StringComparison.OrdinalIgnoreCase)).Value;
            var domain = parts.FirstOrDefault(p => p.Key.Equals("DC", StringComparison.OrdinalIgnoreCase)).Value;
            if (!string.IsNullOrEmpty(commonName) && !string.IsNullOrEmpty(domain))
                return domain.ToUpperInvariant() + "\\" + commonName;
        }

        return path;
    }
}
