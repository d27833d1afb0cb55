/*
 * Implements IAuthCache and IKeyedCache with empty invalidation methods, so invalidating a user, a
 * principal or everything changes nothing. Its cache key id is the class name.
 */
using Octopus.Core.Authentication;
using Octopus.Core.Infrastructure.Caching;

namespace Octopus.Core;

class NoopAuthCache : IAuthCache, IKeyedCache
{
   public CacheKeyId CacheKeyId { get; } = new CacheKeyId(nameof(NoopAuthCache));
   public void InvalidateFor(Octopus.Data.Model.User.IUser user)
   {
   }

   public void InvalidateFor(CalvaDor.Extensibility.Authentication.HostServices.IOctopusPrincipal principal)
   {
   }

   public void InvalidateAll()
   {
   }
}
