/*
 * Exception for a deployment that has no machines ready; its message names the deployment and
 * gives its id.
 */
using System;
using Octopus.Core.Model.Projects;

namespace CalvaDor.ScheduledJobs.Jobs.AutoDeployments
{
    public class AutoDeployFoundNoMachinesException : Exception
    {
        public AutoDeployFoundNoMachinesException(Deployment deployment)
            : base($"There are no machines ready for the deployment of {deployment.Name} ({deployment.Id}).")
        {
        }
    }
}
