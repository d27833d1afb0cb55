/*
 * Builds a RavenDB map-reduce index of machine roles in use, matched without regard to case, each
 * with one display spelling and the distinct ids of machines carrying it.
 */
using System.Linq;
using Octopus.Core.Model;

namespace Octopus.Core.Indexes
{
    public class RolesInUse : Raven.Client.Indexes.AbstractIndexCreationTask<Machine, RolesInUse.Result>
    {
        public RolesInUse()
        {
            // One entry per role on each machine, keyed by the lowercased role, with the original
            // text kept for display.
            Map = machines => from m in machines
                              from r in m.Roles
                              select new Result { Role = r.ToLowerInvariant(), RoleDisplayName = r, MachinesWithRole = new[] { m.Id } };

            // Web on machine A and web on machine B merge into Role web with MachinesWithRole [A,
            // B], named after the first entry; Distinct drops a repeated id, as from Web plus WEB.
            Reduce = results => from r in results
                                group r by r.Role into g
                                select new Result
                                       {
                                           Role = g.Key,
                                           RoleDisplayName = g.First().RoleDisplayName,
                                           MachinesWithRole = g.SelectMany(i => i.MachinesWithRole).Distinct().ToArray(),
                                       };
        }
        
        public class Result
        {
            public string Role { get; set; }
            public string RoleDisplayName { get; set; }
            public string[] MachinesWithRole { get; set; }
        }
    }
}
