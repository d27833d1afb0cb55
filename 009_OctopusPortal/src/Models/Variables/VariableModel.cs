/*
 * Builds a display model for a variable, resolving its environment, machine and step scopes from
 * lists the caller supplies. Each scope is resolved only when it is set. An id with no match falls
 * back to the matching Deleted placeholder, so the model still builds.
 */
using System.Linq;
using System.Collections.Generic;
using Octopus.Core.Model;
using Octopus.Portal.Models.Environments;
using Octopus.Portal.Models.Steps;

namespace Octopus.Portal.Models.Variables
{
    public class VariableModel
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
        public EnvironmentModel Environment { get; set; }
        public MachineModel Machine { get; set; }
        public StepModel Step { get; set; }
    }

    public class VariableModelBuilder
    {
        public VariableModel CreateFrom(Variable variable, IList<DeploymentEnvironment> environments, IList<Step> steps, IList<Feed> feeds)
        {
            var result = new VariableModel
                {
                    Id = variable.Id,
                    Name = variable.Name,
                    Value = variable.Value
                };

            if (variable.EnvironmentId != null)
                result.Environment = new EnvironmentModelBuilder().CreateFrom(environments.FirstOrDefault(e => e.Id == variable.EnvironmentId) ?? DeploymentEnvironment.Deleted);

            if (variable.Machine != null)
            {
                // The machine is looked up only inside the environment named in its reference. If
                // that environment is missing, the search runs over
                // DeploymentEnvironment.Deleted's machines, and a miss there falls back to
                // Machine.Deleted.
                var environment = environments.FirstOrDefault(e => e.Id == variable.Machine.EnvironmentId) ?? DeploymentEnvironment.Deleted;
                var machine = environment.Machines.FirstOrDefault(m => m.Id == variable.Machine.MachineId) ?? Machine.Deleted;
                result.Machine = new MachineModelBuilder().CreateFrom(machine);
            }

            if (variable.StepId != null)
            {
                // StepModelBuilder throws NotSupportedException for any step that is not a
                // PackageStep, whether it was found or is the Step.Deleted fallback.
                var step = steps.FirstOrDefault(s => s.Id == variable.StepId) ?? Step.Deleted;
                result.Step = new StepModelBuilder().CreateFrom(step, feeds, environments);
            }

            return result;
        }
    }
}
