/*
 * Records one gRPC stream connection for a transient server node, with its type and the time it
 * was last seen. Every value comes in through the single JSON constructor, and only LastSeen can
 * be changed afterwards.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using Newtonsoft.Json;
using CalvaDor.MessageContracts.Grpc;
using Octopus.Core.Grpc.Stream;

namespace Octopus.Core.Model.Grpc
{
    [Table("ActiveGrpcStreamConnection")]
    public class ActiveGrpcStreamConnection : IAmExcludedFromAuditFilterDocumentTypes
    {
        [JsonConstructor]
        public ActiveGrpcStreamConnection(ActiveGrpcStreamConnectionId id, StreamConnectionId streamConnectionId, Guid transientServerNodeId, string type, DateTimeOffset lastSeen)
        {
            Id = id;
            StreamConnectionId = streamConnectionId;
            TransientServerNodeId = transientServerNodeId;
            Type = type;
            LastSeen = lastSeen;
        }
        public ActiveGrpcStreamConnectionId Id { get; private set; }
        public StreamConnectionId StreamConnectionId { get; private set; } 
        public Guid TransientServerNodeId { get; private set; }
        public string Type { get; private set; }
        /// <summary>
        /// The public setter lets the last-seen time be refreshed in place. It is the column
        /// indexed by the entity configuration.
        /// </summary>
        public DateTimeOffset LastSeen { get; set; }
    }
}
