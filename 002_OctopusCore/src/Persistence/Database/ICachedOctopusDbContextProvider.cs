/*
 * A disposable provider that exposes one cached db context through a property.
 */
using System;

namespace Octopus.Core.Persistence.Database
{
    public interface ICachedOctopusDbContextProvider : IDisposable, IAsyncDisposable
    {
        OctopusDbContext CachedDbContext { get; }
    }
}
