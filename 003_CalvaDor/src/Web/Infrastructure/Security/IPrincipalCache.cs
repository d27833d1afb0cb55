/*
 * Invalidates cached entries for one principal or for all.
 */
using CalvaDor.Extensibility.Authentication.HostServices;

namespace CalvaDor.Web.Infrastructure.Security
{
    public interface IPrincipalCache
    {
        void InvalidateFor(IOctopusPrincipal principal);
        void InvalidateAll();
    }
}
