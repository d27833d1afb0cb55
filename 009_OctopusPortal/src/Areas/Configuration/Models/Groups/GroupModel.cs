/*
 * Reduces a group to its id and name for listing a group's child groups on the edit page.
 */
using Octopus.Core.Model;

namespace Octopus.Portal.Areas.Configuration.Models.Groups
{
    public class GroupModel
    {
        public string Id { get; set; }
        public string Name { get; set; }

        public static GroupModel CreateFrom(Group group)
        {
            var model = new GroupModel
            {
                Id = @group.Id,
                Name = @group.Name
            };
            return model;
        }
    }
}
