/*
 * Narrows a machine list to the machines recorded against one deployment when the request query
 * carries deploymentId, and leaves the list untouched otherwise. The related machine IDs are read
 * from the DeploymentRelatedMachine table through Transaction, which must be set first. Every
 * machine whose Id is not among them is then removed.
 */
using System.Collections.Generic;
using System.Linq;
using Nevermore;
using Octopus.Core.Resources;

namespace CalvaDor.Web.Infrastructure.Api
{
    public class FilterByDeploymentRule: IFilterListRule<MachineResource>
    {
        public IRelationalTransaction Transaction { get; set; }

        public void Filter(IList<MachineResource> machines, ISpecialRuleContext context)
        {
            var deploymentId = context.Request.Query.deploymentId;
            if (deploymentId == null)
                return;

            var p = new CommandParameters();
            p.Add("deploymentId", deploymentId.ToString());
            // A set keeps the membership check cheap as each machine in the list is tested below.
            var machineIds = new HashSet<string>();

            Transaction.ExecuteReader("SELECT MachineId FROM [dbo].[DeploymentRelatedMachine] WHERE DeploymentId = @deploymentId", p, reader =>
            {
                while (reader.Read())
                {
                    var machineId = reader["MachineId"].ToString();
                    machineIds.Add(machineId);
                }
            });

            foreach (var m in ((IEnumerable<MachineResource>) machines).Reverse())
            {    
                if (!machineIds.Contains(m.Id))
                {
                    machines.Remove(m);
                }
            }
        }

        public string Description => "Filter machines by a deployment they were involved in.";
    }
}
