/*
 * Exposes the listen prefixes together with their certificate configuration.
 */
using Octopus.Core.WebPortal;

namespace Octopus.Core.Configuration
{
    public interface IListenPrefixesCertificateConfiguration
    {
        ListenPrefixCertificateConfiguration[] ListenPrefixes { get; }
    }
}
