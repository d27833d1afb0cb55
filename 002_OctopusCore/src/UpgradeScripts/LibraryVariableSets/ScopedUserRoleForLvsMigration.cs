/*
 * Carries one scoped user role through the migration: its id, team, user role and space, plus
 * project, environment, tenant and project group scoping held in a nested JSON object. Name and
 * the scoping properties read and write that object. Replacing JSON therefore swaps all of them at
 * once, and every one of them needs JSON to be set.
 */
using Octopus.Data.Model;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.UpgradeScripts.LibraryVariableSets
{
    public class ScopedUserRoleForLvsMigration : INamed
    {
        /// <summary>
        /// Rebuilds a role from stored columns and keeps the given JSON object as it is.
        /// </summary>
        public ScopedUserRoleForLvsMigration(
            string id,
            string teamId,
            string userRoleId,
            SpaceId spaceId,
            ScopedUserRoleJson json)
        {
            Id = id;
            TeamId = teamId;
            UserRoleId = userRoleId;
            SpaceId = spaceId;
            JSON = json;
        }

        /// <summary>
        /// Builds a role not yet tied to an id or team. The JSON name starts as an empty string,
        /// and each null collection becomes a new empty one, so the scoping properties can always
        /// be enumerated.
        /// </summary>
        public ScopedUserRoleForLvsMigration(
            SpaceId spaceId,
            string userRoleId,
            ReferenceCollection? projectIds,
            ReferenceCollection? projectGroupIds,
            ReferenceCollection? environmentIds,
            ReferenceCollection? tenantIds)
        {
            SpaceId = spaceId;
            UserRoleId = userRoleId;
            JSON = new ScopedUserRoleJson("")
            {
                ProjectIds = projectIds ?? new ReferenceCollection(),
                EnvironmentIds = environmentIds ?? new ReferenceCollection(),
                TenantIds = tenantIds ?? new ReferenceCollection(),
                ProjectGroupIds = projectGroupIds ?? new ReferenceCollection()
            };
        }

        /// <summary>
        /// The second constructor leaves Id and TeamId null; ScopedUserRoleMigration assigns TeamId
        /// when it clones a role.
        /// </summary>
        public string? Id { get; set; }
        public string UserRoleId { get; set; }
        public string? TeamId { get; set; }
        public SpaceId SpaceId { get; set; }
        public ScopedUserRoleJson JSON { get; set; }
        public string? Name
        {
            get => JSON.Name;
            set => JSON.Name = value;
        }
        public ReferenceCollection ProjectIds
        {
            get => JSON.ProjectIds;
            set => JSON.ProjectIds = value;
        }
        public ReferenceCollection EnvironmentIds
        {
            get => JSON.EnvironmentIds;
            set => JSON.EnvironmentIds = value;
        }
        public ReferenceCollection TenantIds
        {
            get => JSON.TenantIds;
            set => JSON.TenantIds = value;
        }
        public ReferenceCollection ProjectGroupIds
        {
            get => JSON.ProjectGroupIds;
            set => JSON.ProjectGroupIds = value;
        }

        /// <summary>
        /// Scoping payload; its constructor starts every collection empty.
        /// </summary>
        public class ScopedUserRoleJson
        {
            public ScopedUserRoleJson(string name)
            {
                Name = name;
                ProjectIds = new ReferenceCollection();
                EnvironmentIds = new ReferenceCollection();
                TenantIds = new ReferenceCollection();
                ProjectGroupIds = new ReferenceCollection();
            }

            public string? Name { get; set; }
            public ReferenceCollection ProjectIds { get; set; }
            public ReferenceCollection EnvironmentIds { get; set; }
            public ReferenceCollection TenantIds { get; set; }
            public ReferenceCollection ProjectGroupIds { get; set; }
        }
    }
}
