/*
 * A persisted heartbeat record for one cluster node. It tracks the last seen time, an online flag
 * and the service mode, and keeps the SQL pool size in a JSON column. OnlineUpdate records a
 * heartbeat and SetOffline clears the flag. IsAlive treats a node as live only if it is flagged
 * online and was seen within the five-minute window.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using Octopus.Core.Persistence.Auditing;
using Octopus.Data.Model;

namespace Octopus.Core.Model.Clustering
{
    [Table("CalvaDorNodeStatus")]
    public class CalvaDorNodeStatus : IDocument<string>, IDocument, IAmExcludedFromAuditFilterDocumentTypes
    {
        public static readonly TimeSpan ServerConsideredOfflineWhenNoHeartbeatReceivedWithin = TimeSpan.FromMinutes(5);
        /// <summary>
        /// 300 / 2 - 5 = 145 seconds, so two heartbeats (290 s) fit inside the offline window.
        /// </summary>
        public static readonly TimeSpan HeartBeatInterval = TimeSpan.FromSeconds((ServerConsideredOfflineWhenNoHeartbeatReceivedWithin.TotalSeconds / 2.0) - 5);

        [Newtonsoft.Json.JsonConstructor]
        protected CalvaDorNodeStatus(string id, string calvaDorNodeId, DateTimeOffset lastSeen, bool isOnline, ServiceMode serviceMode)
        {
            Id = id;
            CalvaDorNodeId = calvaDorNodeId;
            LastSeen = lastSeen;
            IsOnline = isOnline;
            ServiceMode = serviceMode;
            // Starts with an empty JSON column, so MaxSqlConnectionPoolSize reads null until it is
            // set.
            Json = new JsonColumn();
        }

        public CalvaDorNodeStatus(
            string id,
            CalvaDorNode node,
            DateTimeOffset lastSeen,
            int maxSqlConnectionPoolSize,
            ServiceMode serviceMode)
            : this(id, node.Id, lastSeen, true, serviceMode)
        {
            // Runs after the chained constructor has created Json. The setter copies the current
            // Json, so it needs that object to exist.
            this.MaxSqlConnectionPoolSize = maxSqlConnectionPoolSize;
        }

        public string Id { get; private set; }
        public string CalvaDorNodeId { get; private set; }
        public DateTimeOffset LastSeen { get; private set; }
        public bool IsOnline { get; private set; }
        public ServiceMode ServiceMode { get; set; }

        [NotMapped]
        public int? MaxSqlConnectionPoolSize
        {
            get => this.Json.MaxSqlConnectionPoolSize;
            // The record cannot be changed in place, so the setter swaps in a copy of Json with
            // the new size. Any other JSON fields carry over.
            private set => Json = this.Json with { MaxSqlConnectionPoolSize = value };
        }

        [Newtonsoft.Json.JsonIgnore]
        public string Name => nameof(CalvaDorNodeStatus);

        protected JsonColumn Json { get; set; }

        public void OnlineUpdate(DateTimeOffset lastSeen, int maxSqlConnectionPoolSize, ServiceMode serviceMode)
        {
            IsOnline = true;
            LastSeen = lastSeen;
            MaxSqlConnectionPoolSize = maxSqlConnectionPoolSize;
            ServiceMode = serviceMode;
        }

        public void SetOffline()
        {
            IsOnline = false;
        }

        /// <summary>
        /// Strict comparison: if LastSeen is 10:00:00 and now is 10:05:00, the cutoff is 10:00:00,
        /// so the node is not alive.
        /// </summary>
        public bool IsAlive(DateTimeOffset now)
            => IsOnline && LastSeen > now.Subtract(ServerConsideredOfflineWhenNoHeartbeatReceivedWithin);

        public record JsonColumn
        {
            public int? MaxSqlConnectionPoolSize { get; init; }
        }
    }
}
