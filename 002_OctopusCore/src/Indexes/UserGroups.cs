/*
 * Builds a RavenDB map/reduce index listing, for each user, the ids of the groups that contain
 * that user. Map emits one row per membership with a one-element GroupIds array, and Reduce merges
 * rows that share a UserId. For example, groups A{u1,u2} and B{u1} give u1:[A,B] and u2:[A].
 */
using System.Linq;
using Octopus.Core.Model;
using Raven.Client.Indexes;

namespace Octopus.Core.Indexes
{
    public class UserGroups : AbstractIndexCreationTask<Group, UserGroups.Result>
    {
        public UserGroups()
        {
            Map = groups =>
                  from g in groups
                  from u in g.Users
                  select new
                  {
                      UserId = u,
                      GroupIds = new[] { g.Id }
                  };

            // Reduce output keeps the same shape as Map output because RavenDB may feed reduced
            // rows back into Reduce.
            Reduce = results => from r in results
                                group r by r.UserId into g
                                select new
                                {
                                    UserId = g.Key,
                                    GroupIds = g.SelectMany(i => i.GroupIds).ToArray()
                                };
        }

        public class Result
        {
            public string UserId { get; set; }
            public string[] GroupIds { get; set;}
        }
    }
}
