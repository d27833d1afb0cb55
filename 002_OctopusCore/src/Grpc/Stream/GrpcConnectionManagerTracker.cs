/*
 * Collects every stream connection manager that registers itself when constructed; entries are
 * never removed, and the collection can be read while others add to it.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Octopus.Core.Grpc.Stream;

public class GrpcConnectionManagerTracker
{
    private readonly ConcurrentBag<IBaseStreamConnectionManager> managers = new();

    public void Track(IBaseStreamConnectionManager manager)
    {
        managers.Add(manager);
    }

    public IEnumerable<IBaseStreamConnectionManager> StreamConnectionManagers => managers;
}
