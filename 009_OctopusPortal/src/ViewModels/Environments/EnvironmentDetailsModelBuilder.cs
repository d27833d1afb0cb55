/*
 * Builds an environment's detail resource, keeping only the machines whose Environments list
 * contains that environment's id.
 */
using System.Linq;
using Octopus.Core.Model;

namespace Octopus.Portal.ViewModels.Environments
{
    public class EnvironmentDetailsModelBuilder
    {
        public EnvironmentDetailsResource CreateFrom(DeploymentEnvironment environment, System.Collections.Generic.IList<Machine> machines)
        {
            // A null environment yields null without reading machines; otherwise machines must be
            // non-null.
            if(environment == null) return null;

            var model = new EnvironmentDetailsResource
            {
                Id = environment.Id,
                Name = environment.Name,
                SortOrder = environment.SortOrder,
                Description = environment.Description,
                Machines = machines.Where(m => m.Environments.Contains(environment.Id)).Select(m => Models.MachineResource.CreateFrom(m)).ToList()
            };
            return model;
        }
    }
}
