/*
 * Base for migration steps bound to one space. It supplies the standard description text with a
 * help link, and a helper that creates teams in that space carrying that description.
 */
using Octopus.Core.UpgradeScripts.LibraryVariableSets;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.Projects;
using Octopus.Shared.Links;

namespace Octopus.Core.UpgradeScripts.LibraryVariableSets
{
    public abstract class LibraryVariableSetMigrations
    {
        private readonly SpaceForLvsMigration space;

        protected LibraryVariableSetMigrations(SpaceForLvsMigration space)
        {
            this.space = space;
        }

        /// <summary>
        /// Static, so code outside the hierarchy can use it too, such as CrossSpaceAdjustment when
        /// it describes copied teams.
        /// </summary>
        public static string CommonDescription(string entity) => $"This {entity} was created by Octopus as part of migrating user permissions, see: {OctoLink.Create("LibraryVariableSetAccessMigration")}";
        protected TeamForLvsMigration CreateTeam(string teamName) => new(space.Id, teamName, CommonDescription("team"));
    }
}
