/*
 * Wraps the groups list for the index view without copying it; Groups returns that same list.
 */
using System.Collections.Generic;
using Octopus.Core.Model;

namespace Octopus.Portal.Areas.Configuration.Models.Groups
{
    public class GroupsModel
    {
        readonly List<Group> groups;

        public GroupsModel(List<Group> groups)
        {
            this.groups = groups;
        }

        public List<Group> Groups { get { return groups; } }
    }
}
