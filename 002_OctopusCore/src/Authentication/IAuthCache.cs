/*
 * A keyed cache for authentication data whose entries can be invalidated for one user or for one
 * principal.
 */
using Octopus.Core.Infrastructure.Caching;
using Octopus.Data.Model.User;
using CalvaDor.Extensibility.Authentication.HostServices;

namespace Octopus.Core.Authentication;

public interface IAuthCache : IKeyedCache
{
    void InvalidateFor(IUser user);
    void InvalidateFor(IOctopusPrincipal principal);
}
