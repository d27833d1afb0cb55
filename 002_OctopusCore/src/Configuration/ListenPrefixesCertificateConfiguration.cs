/*
 * Reads the SSL listen prefix certificate bindings from one key-value setting, stored as a
 * comma-separated list. Each item is parsed with ListenPrefixCertificateConfiguration.FromString.
 */
using System.Linq;
using Octopus.Configuration;
using Octopus.Core.WebPortal;
using Octopus.CoreUtilities.Extensions;

namespace Octopus.Core.Configuration;

public class ListenPrefixesCertificateConfiguration : IListenPrefixesCertificateConfiguration
{
    public const string ListenPrefixesSslSettingName = "Octopus.WebPortal.ListenPrefixesSsl";
    internal const char ConfigSeparator = ',';

    private readonly IKeyValueStore settings;

    public ListenPrefixesCertificateConfiguration(IKeyValueStore settings)
    {
        this.settings = settings;
    }

    public ListenPrefixCertificateConfiguration[] ListenPrefixes
    {
        get
        {
            // The setting is read again on every property access, with no caching.
            var listenPrefixesData = settings.Get(ListenPrefixesSslSettingName);
            // A missing, empty or whitespace setting yields an empty array rather than null.
            if (string.IsNullOrWhiteSpace(listenPrefixesData))
                return new ListenPrefixCertificateConfiguration[0];
            // Items that FromString maps to null are dropped by WhereNotNull, so malformed entries
            // shrink the result instead of failing it.
            return listenPrefixesData.Split(ConfigSeparator)
                .Select(ListenPrefixCertificateConfiguration.FromString).WhereNotNull().ToArray();
        }
    }
}
