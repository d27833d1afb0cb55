/*
 * Maps a stored Group to its API form, copying its id and name and giving it a LinkCollection
 * whose only entry is the Self link to the group's API route.
 */
using Octopus.Core.Model;

namespace Octopus.Portal.Models
{
    public class GroupResource : IResource
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public LinkCollection Links { get; set; }

        public static GroupResource CreateFrom(Group group)
        {
            return new GroupResource
                       {
                           Id = group.Id,
                           Name = group.Name,
                           Links = new LinkCollection(Shared.Web.Routes.Api.Groups.Get(group.Id))
                       };
        }
    }
}
