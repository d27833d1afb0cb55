/*
 * Describes the server an export came from: its name, used as both id and name, the database
 * version, and the creation time. It also carries a fixed Hello value stored as an encrypted
 * property.
 */
using System;
using Newtonsoft.Json;
using Octopus.Data.Model;
using Octopus.Core.Model;

namespace Octopus.Migrator.ExportProcess
{
    public class ServerMetadata : IDocument
    {
        public const string MagicValue = "Hello";

        [JsonConstructor]
        public ServerMetadata(string serverName, string databaseVersion, DateTimeOffset createdDateTimeOffset)
            : this(serverName, new Version(databaseVersion), createdDateTimeOffset)
        {
        }

        public ServerMetadata(string serverName, Version databaseVersion, DateTimeOffset createdDateTimeOffset)
        {
            Id = serverName;
            Name = serverName;
            Hello = MagicValue;
            DatabaseVersion = databaseVersion.ToString(3);
            Created = createdDateTimeOffset;
        }

        public string Id { get; }

        public string Name { get; }

        public DateTimeOffset Created { get; private set; }

        public string DatabaseVersion { get; set; }

        [Encrypted] public string Hello { get; private set; }

        public bool IsDatabaseEarlierThan(Version version)
        {
            // Versions are compared after parsing rather than as strings, so 3.10.0 counts as
            // later than 3.9.0.
            return Version.Parse(DatabaseVersion) < version;
        }
    }
}
