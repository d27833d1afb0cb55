using System.Collections.Generic;
using System.Linq;
using Octopus.Data.Model;

namespace Octopus.Core.UpgradeScripts.LibraryVariableSets
{
    /// <summary>
    /// User row read by the migration: its id, its username and the external security groups held
    /// in its JSON, one entry per provider.
    /// </summary>
    public class UserForLvsMigration : INamed
    {
        public UserForLvsMigration(string id, string username, UserForLvsMigrationJson? json)
        {
            Id = id;
            Username = username;
            JSON = json ?? new UserForLvsMigrationJson();
        }

        public string Id { get; }
        public string Username { get; }
        public string Name => Username;
        public UserForLvsMigrationJson JSON { get; }

        /// <summary>
        /// The group ids of every provider, together.
        /// </summary>
        public IEnumerable<string> GetSecurityGroups()
            => JSON.SecurityGroups.SelectMany(g => g.GroupIds.Select(id => id.GroupId));

        public class UserForLvsMigrationJson
        {
            public List<SecurityGroupsForLvsMigration> SecurityGroups { get; set; } = new();
        }

        public class SecurityGroupsForLvsMigration
        {
            public string Provider { get; set; } = string.Empty;
            public List<SecurityGroupForLvsMigration> GroupIds { get; set; } = new();
        }

        public class SecurityGroupForLvsMigration
        {
            public string GroupId { get; set; } = string.Empty;
        }
    }
}
