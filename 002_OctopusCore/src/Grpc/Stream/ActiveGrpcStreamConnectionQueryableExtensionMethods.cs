using System;
using System.Linq;
using Octopus.Core.Model.Grpc;

namespace Octopus.Core.Grpc.Stream;

public static class ActiveGrpcStreamConnectionQueryableExtensionMethods
{
    /// <summary>
    /// The records of one stream connection held by one kind of connection manager.
    /// </summary>
    public static IQueryable<ActiveGrpcStreamConnection> WhereConnectionIdAndType(this IQueryable<ActiveGrpcStreamConnection> connections, StreamConnectionId connectionId, string type)
    {
        return connections.Where(c => c.StreamConnectionId == connectionId && c.Type == type);
    }

    /// <summary>
    /// The records written by the server node with the given transient id.
    /// </summary>
    public static IQueryable<ActiveGrpcStreamConnection> ForNode(this IQueryable<ActiveGrpcStreamConnection> connections, Guid transientServerNodeId)
    {
        return connections.Where(c => c.TransientServerNodeId == transientServerNodeId);
    }
}
