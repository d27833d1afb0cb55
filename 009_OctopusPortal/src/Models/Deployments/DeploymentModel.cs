/*
 * Maps a stored deployment into its display model. The builder resolves the target environment
 * from the list it is given, and adds the task details and a fallback name when a task is present.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model;
using Octopus.Portal.Models.Environments;
using Octopus.Portal.Models.Tasks;

namespace Octopus.Portal.Models.Deployments
{
    public class DeploymentModel
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public DateTimeOffset Created { get; set; }
        public bool ForceRedeployment { get; set; }
        public string Comments { get; set; }
        public EnvironmentModel Environment { get; set; }
        public TaskModel Task { get; set; }
    }

    public class DeploymentModelBuilder
    {
        public DeploymentModel CreateFrom(Deployment deployment, Task task, IList<DeploymentEnvironment> environments)
        {
            // If no environment matches, this gives null, which the environment builder turns into
            // a null Environment. If two environments share the id, SingleOrDefault throws.
            var targetEnvironment = environments.SingleOrDefault(e => e.Id == deployment.EnvironmentId);
            var model = new DeploymentModel
            {
                Id = deployment.Id,
                Name = deployment.Name,
                Comments = deployment.Comments,
                Created = deployment.Created,
                Environment = new EnvironmentModelBuilder().CreateFrom(targetEnvironment),
                ForceRedeployment = deployment.ForceRedeployment
            };

            if (task != null)
                model.Task = new TaskModelBuilder().CreateFrom(task);

            // A blank or whitespace name falls back to the task description. It stays blank if
            // there is no task.
            if (string.IsNullOrWhiteSpace(model.Name) && task != null)
                model.Name = task.Description;

            return model;
        }
    }
}
