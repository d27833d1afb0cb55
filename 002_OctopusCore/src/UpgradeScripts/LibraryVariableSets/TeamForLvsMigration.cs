/*
 * Represents a team during the migration, with member ids held directly and Description and
 * ExternalSecurityGroups stored in a nested JSON object. The four constructors cover a team known
 * by id and name, a new team for a space, a team rebuilt from stored JSON, and a team assembled
 * from separate fields.
 */
using Newtonsoft.Json;
using Octopus.Data.Model;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.UpgradeScripts.LibraryVariableSets
{
    public class TeamForLvsMigration : INamed
    {
        /// <summary>
        /// SpaceId is left at its default here, and Description ends up as the empty string set by
        /// the JSON constructor.
        /// </summary>
        public TeamForLvsMigration(string? id, string name)
        {
            Id = id;
            Name = name;
            MemberUserIds = new ReferenceCollection();
            JSON = new TeamForLvsMigrationJson
            {
                ExternalSecurityGroups = new NamedReferenceItemCollection()
            };
        }

        /// <summary>
        /// Id stays null; TeamMigration uses this form for mirror teams before inserting them.
        /// </summary>
        public TeamForLvsMigration(SpaceId spaceId, string teamName, string description)
        {
            SpaceId = spaceId;
            Name = teamName;
            MemberUserIds = new ReferenceCollection();
            JSON = new TeamForLvsMigrationJson
            {
                Description = description,
                ExternalSecurityGroups = new NamedReferenceItemCollection()
            };
        }

        public TeamForLvsMigration(
            string? id,
            string name,
            ReferenceCollection memberUserIds,
            TeamForLvsMigrationJson json,
            SpaceId spaceId)
        {
            Id = id;
            SpaceId = spaceId;
            Name = name;
            // A null member list is replaced with an empty one; the JSON object is kept as given.
            MemberUserIds = memberUserIds ?? new ReferenceCollection();
            JSON = json;
        }

        public TeamForLvsMigration(
            string? id,
            SpaceId spaceId,
            string name,
            ReferenceCollection memberUserIds,
            NamedReferenceItemCollection externalSecGroups,
            string description)
        {
            Id = id;
            SpaceId = spaceId;
            Name = name;
            MemberUserIds = memberUserIds ?? new ReferenceCollection();
            JSON = new TeamForLvsMigrationJson
            {
                Description = description,
                ExternalSecurityGroups = externalSecGroups
            };
        }

        public string? Id { get; set; }
        public SpaceId SpaceId { get; set; }
        public string Name { get; set; }

        /// <summary>
        /// Reuse makes Json.NET fill the existing collection when deserializing instead of
        /// assigning a new one, so the instance created in the constructor is kept.
        /// </summary>
        [JsonProperty(ObjectCreationHandling  = ObjectCreationHandling.Reuse)]
        public ReferenceCollection MemberUserIds { get; set; }
        public string? Description
        {
            get => JSON.Description;
            set => JSON.Description = value;
        }

        /// <summary>
        /// Reads and writes the JSON object's collection, so changes made through this property
        /// affect the same collection that JSON holds.
        /// </summary>
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Reuse)] 
        public NamedReferenceItemCollection ExternalSecurityGroups
        {
            get => JSON.ExternalSecurityGroups;
            set => JSON.ExternalSecurityGroups = value;
        }

        public TeamForLvsMigrationJson JSON { get; set; }

        public class TeamForLvsMigrationJson
        {   
            public TeamForLvsMigrationJson()
            {
                ExternalSecurityGroups = new NamedReferenceItemCollection();
                Description = "";
            }

            public string? Description { get; set; }
            [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Reuse)]
            public NamedReferenceItemCollection ExternalSecurityGroups { get; set; }
        }
    }
}
