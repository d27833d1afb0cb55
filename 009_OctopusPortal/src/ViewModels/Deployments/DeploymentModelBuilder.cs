/*
 * Maps a deployment document and its optional task to a resource. The environment is resolved from
 * the supplied list, and the task's description is used when the deployment has no name.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model;
using Octopus.Portal.Models;

namespace Octopus.Portal.ViewModels.Deployments
{
    public class DeploymentModelBuilder
    {
        public DeploymentResource CreateFrom(Deployment deployment, Task task, IList<EnvironmentResource> environments)
        {
            // Null when no environment has the deployment's id; SingleOrDefault throws if more
            // than one does.
            var environment = environments.SingleOrDefault(e => e.Id == deployment.EnvironmentId);
            var output = new DeploymentResource();
            output.Id = deployment.Id;
            output.Name = deployment.Name;
            output.Comments = deployment.Comments;
            output.Created = deployment.Created;
            output.Environment = environment;
            output.ForceRedeployment = deployment.ForceRedeployment;
            // A null task leaves Task unset; the name fallback below is also skipped then.
            if (task != null)
                output.Task = TaskResource.CreateFrom(task);

            //if no name was saved for the deployment then use the task description
            if (string.IsNullOrWhiteSpace(output.Name) && task != null)
                output.Name = task.Description;
            return output;
        }
    }
}
