/*
 * Domain exception for a rejected change to a project's ephemeral-environment status, keeping both
 * statuses, the environment, the project and a reason as properties.
 */
using Octopus.Core.Model.Exceptions;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Model.Environments
{
    public class EphemeralEnvironmentStatusChangeException : DomainException
    {
        public EphemeralEnvironmentStatusChangeException(
            EphemeralEnvironmentProjectStatus currentStatus,
            EphemeralEnvironmentProjectStatus newStatus,
            DeploymentEnvironmentId environmentId,
            ProjectId projectId,
            string reason) : base($"Cannot change status of project {projectId} in environment {environmentId} from {currentStatus} to {newStatus} because {reason}")
        {
            CurrentStatus = currentStatus;
            NewStatus = newStatus;
            EnvironmentId = environmentId;
            ProjectId = projectId;
            Reason = reason;
        }

        public EphemeralEnvironmentProjectStatus CurrentStatus { get; }
        public EphemeralEnvironmentProjectStatus NewStatus { get; }
        public DeploymentEnvironmentId EnvironmentId { get; }
        public ProjectId ProjectId { get; }
        public string Reason { get; }

    }
}
