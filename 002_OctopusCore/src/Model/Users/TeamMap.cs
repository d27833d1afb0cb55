/*
 * Maps teams with name, member user ids and space columns. Two teams in one space cannot share a
 * name.
 */
using Nevermore.Mapping;

namespace Octopus.Core.Model.Users
{
    public class TeamMap : DocumentMap<Team>
    {
        public TeamMap()
        {
            Column(m => m.Name);
            Column(m => m.MemberUserIds);
            Column(m => m.SpaceId);

            Unique("TeamNameUniquePerSpace", new[] { "Name", "SpaceId" }, "A team with this name already exists. Please choose a different name.");
        }
    }
}
