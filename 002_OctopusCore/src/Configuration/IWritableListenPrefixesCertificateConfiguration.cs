/*
 * Replaces the listen prefix certificate entries as a whole array and returns a bool.
 */
using Octopus.Core.WebPortal;

namespace Octopus.Core.Configuration
{
    public interface IWritableListenPrefixesCertificateConfiguration : IListenPrefixesCertificateConfiguration
    {
        bool SetListenPrefixes(ListenPrefixCertificateConfiguration[] prefixes);
    }
}
