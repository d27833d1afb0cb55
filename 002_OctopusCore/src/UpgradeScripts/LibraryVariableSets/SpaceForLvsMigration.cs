/*
 * Holds a space's id and name for the migration; CreateFrom copies both from a Space, converting
 * its Id with ToSpaceId.
 */
using Octopus.Core.Model.Spaces;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.UpgradeScripts.LibraryVariableSets
{
    public class SpaceForLvsMigration : INamed
    {
        public SpaceForLvsMigration(SpaceId id, string name)
        {
            Id = id;
            Name = name;
        }

        public SpaceId Id { get; set; }
        public string Name { get; set; }

        public static SpaceForLvsMigration CreateFrom(Space s) => new(s.Id.ToSpaceId(), s.Name);
    }
}
