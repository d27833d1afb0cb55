/*
 * Maps a stored environment and its machines into a display model, or returns null for null.
 */
using System.Linq;
using Octopus.Core.Model;
using Octopus.Portal.Models.Variables;

namespace Octopus.Portal.Models.Environments
{
    public class EnvironmentModelBuilder
    {
        public EnvironmentModel CreateFrom(DeploymentEnvironment environment)
        {
            // Returning null lets callers pass an unmatched SingleOrDefault lookup straight
            // through.
            if (environment == null)
                return null;

            return new EnvironmentModel
            {
                Id = environment.Id,
                Name = environment.Name,
                SortOrder = environment.SortOrder,
                Description = environment.Description,
                Machines = environment.Machines.Select(m => new MachineModelBuilder().CreateFrom(m)).ToList()
            };
        }
    }
}
