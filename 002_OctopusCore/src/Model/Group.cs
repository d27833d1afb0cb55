/*
 * Models a user group that holds member user ids and the ids of its child groups, which
 * GroupAncestry reads to build the group hierarchy.
 */
using System.Collections.Generic;

namespace Octopus.Core.Model
{
    public class Group
    {
        /// <summary>
        /// Fixed document id of the administrators group.
        /// </summary>
        public static string OctopusAdministratorsGroupId = "groups-administrators";

        public Group(string name)
        {
            Name = name;
            Users = new List<string>();
            ChildGroups = new List<string>();
            CanBeDeleted = true;
        }

        public string Id { get; protected set; }
        public string Name { get; set; }
        public bool CanBeDeleted { get; set; }

        public IList<string> Users { get; private set; }
        public IList<string> ChildGroups { get; private set; }
    }
}
