/*
 * Writable form of the listen prefix certificate settings, saving the bindings back as one
 * comma-separated setting.
 */
using System.Linq;
using Octopus.Configuration;
using Octopus.Core.WebPortal;

namespace Octopus.Core.Configuration;

internal class WritableListenPrefixesCertificateConfiguration : ListenPrefixesCertificateConfiguration, IWritableListenPrefixesCertificateConfiguration
{
    private readonly IWritableKeyValueStore settings;

    public WritableListenPrefixesCertificateConfiguration(IWritableKeyValueStore settings)
        : base(settings)
    {
        this.settings = settings;
    }

    public bool SetListenPrefixes(ListenPrefixCertificateConfiguration[] prefixes)
    {
        // Joins with the same separator that the base class splits on, so a written list can be
        // read back through ListenPrefixes.
        return settings.Set(ListenPrefixesSslSettingName, string.Join(ConfigSeparator.ToString(), prefixes.Select(x=>x.ToString())));
    }
}
